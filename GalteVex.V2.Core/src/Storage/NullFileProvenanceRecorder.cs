using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Core.Storage
{
    /// <summary>
    /// No-op implementation of <see cref="IFileProvenanceRecorder"/> for tests or
    /// standalone usage that does not need real provenance recording.
    /// </summary>
    public sealed class NullFileProvenanceRecorder : IFileProvenanceRecorder
    {
        /// <summary>
        /// Stateless, so one shared instance suffices.
        /// </summary>
        public static NullFileProvenanceRecorder Instance { get; } = new();
        public string AppId => "";
        /// <summary>
        /// Completes synchronously with no allocation; the event is discarded.
        /// </summary>
        public ValueTask RecordAsync(FileProvenanceEvent e, CancellationToken ct = default)
            => default;
    }
}
