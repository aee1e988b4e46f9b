using System.IO;

namespace GalteVex.V2.Core.Storage
{
    /// <summary>
    /// Default members resolve only through the interface type, not through an implementing class
    /// reference.
    /// </summary>
    public interface ISharedStorage
    {
        string Root { get; }
        string Runtimes { get; }
        string Models { get; }
        string Registry { get; }
        string LogsForToday { get; }
        string EngineHost { get; }
        string Telemetry { get; }
        string Locks { get; }
        string UserData { get; }

        /// <summary>
        /// Returns a path so calls can be inlined where a directory is used.
        /// </summary>
        string Ensure(string path);

        /// <summary>
        /// ServerLockPath takes this path's parent directory, which is Root, so both lock paths
        /// name the same file unless an implementation overrides one of them.
        /// </summary>
        public string EnginesRoot => Path.Combine(Root, "engines");

        /// <summary>Shared "background work" root, directly under <see cref="Root"/>.</summary>
        public string BackgroundWorkRoot => Path.Combine(Root, "bgwork");

        /// <summary>Cross-process server lock file, placed in the directory that holds <c>engines/</c>
        /// (falling back to <see cref="Root"/>).</summary>
        public string ServerLockPath => Path.Combine(Path.GetDirectoryName(EnginesRoot) ?? Root, "server.lock");

        /// <summary>Server lock file directly under <see cref="Root"/>, checked as a fallback.</summary>
        public string LegacyServerLockPath => Path.Combine(Root, "server.lock");

        /// <summary>
        /// Best effort: return the server lock path that currently exists, preferring
        /// <see cref="ServerLockPath"/> and then <see cref="LegacyServerLockPath"/>;
        /// defaults to <see cref="ServerLockPath"/>.
        /// </summary>
        public string ResolveServerLockPath()
        {
            // File.Exists does not throw for bad paths, so this guard is for a throwing property
            // such as Root or the members built on it; any exception yields the canonical path.
            try
            {
                if (File.Exists(ServerLockPath)) return ServerLockPath;
                if (File.Exists(LegacyServerLockPath)) return LegacyServerLockPath;
            }
            catch
            {
                // Fall through to the canonical path.
            }

            // A caller that creates the lock file when neither exists always writes it at the
            // canonical location.
            return ServerLockPath;
        }

        /// <summary>Directory named <c>userdata</c> under the shared <see cref="UserData"/> root.</summary>
        public string UserDataCorpus => Path.Combine(UserData, "userdata");

        /// <summary>
        /// Whether this backend can serve an operation that spans other applications on the machine.
        /// True unless a backend overrides it.
        /// </summary>
        public bool CrossAppScopeAvailable => true;
    }
}
