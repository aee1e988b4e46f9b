using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.Capabilities.UI.Desktop;

/// <summary>
/// Attended rendering of one capability: the provider's own chunks, with each text delta held back
/// by the request's <see cref="CapabilityRequestAttendedExtensions.AttendedSpeed"/> so a person can
/// watch the answer appear. Presents only while the capability UI is on.
/// </summary>
public sealed class PacedCapabilityPresenter : IAttendedCapabilityPresenter
{
    private readonly IServiceProvider _services;

    public PacedCapabilityPresenter(string capabilityId, IServiceProvider services)
    {
        CapabilityId = capabilityId;
        _services = services;
    }

    public string CapabilityId { get; }

    public bool CanPresentNow() => ReferenceEquals(CapabilityUiServices.Services, _services);

    public async IAsyncEnumerable<CapabilityChunk> PresentAsync(CapabilityRequest request, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var provider = _services.GetServices<ICapabilityProvider>().FirstOrDefault(p => p.CapabilityId == CapabilityId);
        if (provider is null)
        {
            yield return CapabilityChunk.Error("capability_unsupported", $"This app provides no '{CapabilityId}' capability.");
            yield break;
        }
        var pace = request.AttendedSpeed();
        await foreach (var chunk in provider.InvokeAsync(request, ct).ConfigureAwait(false))
        {
            if (chunk.Type == CapabilityChunk.TypeDelta && pace > TimeSpan.Zero)
                await Task.Delay(pace, ct).ConfigureAwait(false);
            yield return chunk;
        }
    }
}
