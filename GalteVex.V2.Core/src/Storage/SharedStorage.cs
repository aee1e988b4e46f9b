using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using GalteVex.V2.Core.Platform;

namespace GalteVex.V2.Core.Storage;

/// <summary>
/// Production <see cref="ISharedStorage"/>: resolves the user-profile root
/// (<c>%LOCALAPPDATA%\GalteVex\v2</c> on Windows), creates the layout, and exposes
/// the two persistent roots (REQ-INFERENCE-008/009):
/// <c>Models</c> (multi-GB artifacts, honors an explicit cache-root override) and
/// <c>EnginesRoot</c>. Everything else (registry, telemetry, logs,
/// engine-host) lives under <c>Root</c>.
/// </summary>
public sealed class SharedStorage : ISharedStorage
{
    /// <summary>
    /// Cross-app "group container" override. When set, the shared ROOT moves out
    /// of each app's private data and into ONE per-team folder:
    /// <c>{GroupContainerOverride}/GalteVex/v2/</c>, which holds the shared
    /// <c>userdata/</c>, <c>models/</c>, and the <c>appuse/</c> inter-app
    /// usage queue. It is set at process startup by hosts that have an App Group
    /// container. Hosts that leave it <c>null</c> keep the per-app layout.
    /// </summary>
    public static string? GroupContainerOverride;

    /// <summary>
    /// When set to an absolute path, overrides the default user-profile root.
    /// A relative value is ignored so tests don't accidentally write into the
    /// working directory.
    /// </summary>
    public static string? DefaultRootOverride;

    /// <summary>
    /// <paramref name="userDataOverride"/> decouples where <c>userdata</c>
    /// (records) lives from where the scope-bound artifacts (<c>models</c>,
    /// engines) live. <c>null</c> for both keeps the single-folder behavior:
    /// the root override (when set), else the default user profile.
    ///
    /// <para>
    /// <paramref name="cacheRootOverride"/> and <paramref name="followCachePointer"/>
    /// are the persistent-cache-root switch:
    /// <list type="bullet">
    /// <item><term>production CLI/GUI</term><description>
    /// neither override; the cache root starts as the OS default and
    /// <see cref="StorageLocation.ResolveActiveCacheRoot"/>'s pointer decides.
    /// </description></item>
    /// <item><term>test isolation</term><description>
    /// <c>rootOverride</c> is set and the cache root is pinned to it; the pointer
    /// is NOT followed, so a stray user-profile pointer cannot leak models into a
    /// test run.
    /// </description></item>
    /// <item><term>switching (pick a path)</term><description>
    /// <c>rootOverride</c> is set and <c>followCachePointer</c> is <c>true</c>:
    /// the cache root comes from the pointer resolution, and any models/engines
    /// already present under <c>rootOverride</c> are folded into it once.
    /// </description></item>
    /// </list>
    /// </para>
    /// </summary>
    /// <param name="cacheRootOverride">
    /// Pin the cache root here. <c>null</c> keeps the default cache root
    /// resolution.
    /// </param>
    /// <param name="followCachePointer">
    /// <c>true</c> only for the switch flow: the pointer is resolved even though
    /// <paramref name="rootOverride"/> is present. <c>false</c> (the default)
    /// keeps pointer resolution off wherever <paramref name="rootOverride"/>
    /// is present (test isolation).
    /// </param>
    public SharedStorage(
        string? rootOverride = null,
        string? userDataOverride = null,
        string? cacheRootOverride = null,
        bool followCachePointer = false)
    {
        // Root is resolved and created first because the other roots fall back on it or on the
        // same default resolution, and the migration below reads from the default root.
        Root = rootOverride ?? ResolveDefaultRoot();
        Ensure(Root);

        // Device-LOCAL "health line" (never folded): worker.json discovery + the
        // server restart lock. MUST stay off the App Group — it must outlive a
        // broken/uninstalled app.
        UserData = userDataOverride ?? ResolveSurvivalRoot();
        // UserData never consults GroupContainerOverride, so this folder stays on the device even
        // when the shared root moves into a group container.
        Ensure(UserData);

        // Cross-app shared ROOT. With an App Group container this is ONE folder
        // for all of the team's apps; without one it equals Root so no path
        // changes at all.
        SharedRoot = !string.IsNullOrEmpty(GroupContainerOverride)
            ? Ensure(System.IO.Path.Combine(GroupContainerOverride, "GalteVex", "v2"))
            : Root;

        // Persistent, TOOL-OPERATED caches (models/, engines/, runtimes/). With an
        // App Group the tool pool is ONE per group (mirror of SharedRoot); otherwise
        // the machine-wide folder, unless a test/switch passes overrides (see ctor doc).
        SharedCacheRoot = !string.IsNullOrEmpty(GroupContainerOverride)
            ? SharedRoot
            : (cacheRootOverride
               ?? (rootOverride != null && !followCachePointer
                   // Test isolation: never let the pointer float or move the tool cache.
                   ? rootOverride
                   : Ensure(StorageLocation.ResolveActiveCacheRoot(ResolveSharedCacheRoot()))));

        // The folder client.sock / discovery is bound to: the group root, else the
        // root override, else the machine-wide default cache root (pointer not followed).
        DiscoveryRoot = !string.IsNullOrEmpty(GroupContainerOverride)
            ? SharedRoot
            : (rootOverride ?? Ensure(ResolveSharedCacheRoot()));

        // Best-effort: fold any pre-existing per-app data into the group once.
        // Move, never copy — a model corpus is multi-GB. Never blocks startup.
        if (!string.IsNullOrEmpty(GroupContainerOverride))
        {
            // Runs after every root is assigned and created, so the move targets already exist as
            // parents; the destination subfolders themselves must not exist yet or the move is
            // skipped.
            MigratePerAppDataIntoGroup(UserData, SharedRoot);
        }

        // Best-effort: fold any pre-existing data from the default root into the
        // user-data and active cache roots once. Skipped when a test or switch
        // passes explicit overrides, and never blocks startup on a move failure.
        if (rootOverride == null && userDataOverride == null)
        {
            // The default root is resolved again, not read from Root: here both overrides are
            // null, so it is the same folder, and the userdata and cache folders are moved out of
            // it.
            var oldShared = ResolveDefaultRoot();
            TryMoveIntoGroup(
                System.IO.Path.Combine(oldShared, "userdata"),
                System.IO.Path.Combine(UserData, "userdata"));
            // Move the tool cache into the RESOLVED active cache root
            // (SharedCacheRoot), NOT a hardcoded {Root}/models.
            TryMoveIntoGroup(
                System.IO.Path.Combine(oldShared, "models"),
                System.IO.Path.Combine(SharedCacheRoot, "models"));
            // Engines follow models into the same resolved cache root, because runtimes, models
            // and engines are resolved and measured as one unit.
            TryMoveIntoGroup(
                System.IO.Path.Combine(oldShared, "engines"),
                System.IO.Path.Combine(SharedCacheRoot, "engines"));
        }

        // Switch mode: fold any pre-existing models/engines under the override root
        // into the resolved cache root ONCE. Never blocks startup on a move failure.
        if (rootOverride != null && followCachePointer &&
            !string.Equals(rootOverride, SharedCacheRoot, StringComparison.Ordinal))
        {
            // The ordinal equality check above only prevents moving a folder onto itself; when the
            // pointer resolves back to rootOverride there is nothing to fold.
            TryMoveIntoGroup(
                System.IO.Path.Combine(rootOverride, "models"),
                System.IO.Path.Combine(SharedCacheRoot, "models"));
            TryMoveIntoGroup(
                System.IO.Path.Combine(rootOverride, "engines"),
                System.IO.Path.Combine(SharedCacheRoot, "engines"));
        }
    }

    /// <summary>
    /// Server restart-coordination lock (REQ-SERVER-022): a file lock a restarting
    /// server/GUI holds while the pool is down, so waiting clients reconnect to the
    /// restarted pool. Lives on <see cref="DiscoveryRoot"/> — the same
    /// discovery/socket root as the pool's <c>client.sock</c>.
    /// </summary>
    public string ServerLockPath =>
        System.IO.Path.Combine(DiscoveryRoot, "server.lock");

    /// <summary>Relocation sidecar lock path: always <c>{SharedCacheRoot}/server.lock</c>.</summary>
    public string RelocatedServerLockPath =>
        System.IO.Path.Combine(SharedCacheRoot, "server.lock");

    /// <summary>
    /// Legacy lock path: <c>{Root}/server.lock</c>. Clients probe the relocation
    /// sidecar first, then this.
    /// </summary>
    public string LegacyServerLockPath =>
        System.IO.Path.Combine(Root, "server.lock");

    /// <summary>
    /// Lock path REQ-SERVER-022 waiters contend on, resolved by observation:
    /// if the primary (<see cref="ServerLockPath"/>) exists, wait on it; else if
    /// the relocation sidecar exists (and differs from the primary), wait there;
    /// else if the legacy lock exists, wait there; else default to the primary.
    /// Never returns more than one path.
    /// </summary>
    public string ResolveServerLockPath()
    {
        // Each File.Exists can throw on a malformed path; the catch falls through to the primary,
        // so callers always get one usable path.
        try
        {
            var primary = ServerLockPath;
            if (File.Exists(primary))
            {
                return primary;
            }

            var sidecar = RelocatedServerLockPath;
            // When DiscoveryRoot and SharedCacheRoot resolve to the same folder, the sidecar is
            // the primary, so it is skipped rather than checked twice.
            if (!StorageLocation.PathsEqual(sidecar, primary) && File.Exists(sidecar))
            {
                return sidecar;
            }

            var legacy = LegacyServerLockPath;
            if (File.Exists(legacy))
            {
                return legacy;
            }
        }
        catch
        {
            // Resolution is best-effort; a path error falls through to the primary default.
        }
        return ServerLockPath;
    }

    /// <summary>Background worker queue folder: <c>{DiscoveryRoot}/bgwork</c>.</summary>
    public string BackgroundWorkRoot => System.IO.Path.Combine(DiscoveryRoot, "bgwork");

    /// <summary>The per-process root holding registry, telemetry, locks, logs and engine-host.</summary>
    public string Root { get; }

    /// <summary>The durable user profile (REQ-INFERENCE-008): user-created records.</summary>
    public string UserData { get; }

    /// <summary>
    /// One cross-app folder per team (<c>{group}/GalteVex/v2</c>): holds the
    /// shared <see cref="UserDataCorpus"/>, the shared <see cref="Models"/>
    /// cache, and the <see cref="AppUseQueue"/>. Equals <see cref="Root"/> when
    /// no App Group is configured.
    /// </summary>
    public string SharedRoot { get; }

    /// <summary>
    /// Where the persistent tool caches live for this process: <c>runtimes/</c>,
    /// <c>models/</c>, <c>engines/</c>. With an App Group this equals
    /// <see cref="SharedRoot"/> so every app in the team pools one corpus.
    /// </summary>
    public string SharedCacheRoot { get; }

    /// <summary>
    /// The folder this process's <c>client.sock</c> / discovery is bound to:
    /// <see cref="SharedRoot"/> with an App Group, else the root override, else
    /// the machine-wide default cache root (the relocation pointer is not followed).
    /// </summary>
    public string DiscoveryRoot { get; }

    /// <summary>
    /// Runtimes, models and engines sit under the cache root and can be relocated; the registry,
    /// telemetry, locks and logs below stay under Root.
    /// </summary>
    public string Runtimes => System.IO.Path.Combine(SharedCacheRoot, "runtimes");
    public string Models => System.IO.Path.Combine(SharedCacheRoot, "models");
    public string EnginesRoot => System.IO.Path.Combine(SharedCacheRoot, "engines");
    /// <summary>
    /// The user corpus under <c>userdata/</c>: under <see cref="SharedRoot"/>
    /// when an App Group is configured (one corpus per team), else under
    /// <see cref="UserData"/>.
    /// </summary>
    public string UserDataCorpus =>
        System.IO.Path.Combine(
            string.IsNullOrEmpty(GroupContainerOverride) ? UserData : SharedRoot,
            "userdata");

    /// <summary>
    /// True when this process can reach the shared folder directly — i.e. real
    /// cross-app asset sharing is active. False in the browser, for a Mac sandboxed
    /// app without a group container (the shared cache is then reachable only
    /// through the pool's <c>client.sock</c>), and on iOS without a group container.
    /// </summary>
    public bool CrossAppScopeAvailable
    {
        get
        {
            // The browser check comes first, so a browser host reports false even when a group
            // container is set.
            if (IsBrowserRuntime())
            {
                return false;
            }
            if (!string.IsNullOrEmpty(GroupContainerOverride))
            {
                return true;
            }
            // A Mac sandboxed member with NO group container is NOT cross-app
            // capable: the pool's client.sock is its only inference door.
            if (AppSandbox.IsMacSandboxed)
            {
                return false;
            }
            // iOS: the per-app Documents folder is the home; cross-app sharing there
            // needs a group container. RuntimeInformation reads the real host OS.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Create("IOS")))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>Small inter-app usage-event queue on the shared root.</summary>
    public string AppUseQueue => System.IO.Path.Combine(SharedRoot, "appuse");

    public string Registry => System.IO.Path.Combine(Root, "registry");
    public string EngineHost => System.IO.Path.Combine(Root, "engine-host");
    public string Telemetry => System.IO.Path.Combine(Root, "telemetry");
    public string Locks => System.IO.Path.Combine(Root, "locks");

    /// <summary>
    /// The folder name is the UTC date and is recomputed on each read, so a process that runs past
    /// midnight UTC writes into a new folder.
    /// </summary>
    public string LogsForToday => System.IO.Path.Combine(Root, "logs", DateTime.UtcNow.ToString("yyyy-MM-dd"));

    /// <summary>
    /// Directory.CreateDirectory is a no-op when the folder already exists, so repeated calls are
    /// harmless; the path is returned so it can be used inline in assignments.
    /// </summary>
    public string Ensure(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// One-time, best-effort fold of pre-existing per-app data into the shared
    /// group root: the per-user <c>userdata/</c> corpus and model cache
    /// move into <c>{group}/GalteVex/v2/</c>. A move that fails is skipped and
    /// retried next launch — the old files stay where they were.
    /// </summary>
    private static void MigratePerAppDataIntoGroup(string userData, string sharedRoot)
    {
        TryMoveIntoGroup(System.IO.Path.Combine(userData, "userdata"),
                         System.IO.Path.Combine(sharedRoot, "userdata"));
        TryMoveIntoGroup(System.IO.Path.Combine(userData, "models"),
                         System.IO.Path.Combine(sharedRoot, "models"));
    }

    /// <summary>
    /// Moves one pre-existing folder to its new place via <c>Directory.Move</c>
    /// (falling back to copy+delete across volumes) — but ONLY when the
    /// destination does not already exist, so it can never clobber data. Once the
    /// source is gone or the destination is present, every later call is a no-op.
    /// Every failure is swallowed so a move can never block startup.
    /// </summary>
    private static void TryMoveIntoGroup(string perApp, string group)
    {
        try
        {
            // Compared ordinally, without normalizing, so only an exact string match counts as the
            // same folder.
            if (string.Equals(perApp, group, StringComparison.Ordinal))
            {
                return;
            }
            if (!System.IO.Directory.Exists(perApp))
            {
                return; // nothing to move — usual case
            }
            if (System.IO.Directory.Exists(group))
            {
                return; // destination already populated; keep old data in place
            }

            try
            {
                // Directory.Move raises IOException when source and destination are on different
                // volumes; the copy fallback handles that case.
                System.IO.Directory.Move(perApp, group);
            }
            catch (IOException)
            {
                // Cross-volume: copy+delete instead.
                try
                {
                    CopyDirectory(perApp, group);
                }
                catch
                {
                    // Remove the partial copy so the next launch retries from the source.
                    try { System.IO.Directory.Delete(group, recursive: true); } catch { }
                    throw;
                }
                // If the delete fails, the source stays in place, but the destination now exists,
                // so later calls skip the move and leave both copies.
                try { System.IO.Directory.Delete(perApp, recursive: true); } catch { }
            }
        }
        catch
        {
            // never block startup; the next launch retries.
        }
    }

    /// <summary>
    /// Destination paths are built by text replacement of the source prefix; this relies on the
    /// files being listed under the exact source string that was passed in.
    /// </summary>
    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(dir.Replace(source, dest));
        }
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // overwrite is true, so files left by a partial copy from an earlier failed attempt
            // are replaced.
            File.Copy(file, file.Replace(source, dest), overwrite: true);
        }
    }

    /// <summary>
    /// Returns <paramref name="baseDir"/> when it is an absolute path; otherwise the
    /// first absolute value of <c>XDG_DATA_HOME</c>, <c>HOME</c> or <c>USERPROFILE</c>;
    /// otherwise the temp folder.
    /// </summary>
    public static string EnsureAbsoluteBase(string baseDir)
    {
        // A relative or blank base is never returned, so no storage root can resolve to the
        // working directory.
        if (!string.IsNullOrWhiteSpace(baseDir) && System.IO.Path.IsPathRooted(baseDir))
        {
            return baseDir;
        }
        foreach (var variable in new[] { "XDG_DATA_HOME", "HOME", "USERPROFILE" })
        {
            var value = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(value) && System.IO.Path.IsPathRooted(value))
            {
                return value;
            }
        }
        // This is the last resort when no variable holds an absolute path; data under the temp
        // folder may not survive.
        return System.IO.Path.GetTempPath();
    }

    /// <summary>
    /// Resolves the DEFAULT persistent folder (REQ-INFERENCE-008) for this host.
    /// Order: an absolute <see cref="DefaultRootOverride"/> wins; else the browser
    /// runtime uses a virtual <c>/galtevex/v2</c> root; else native hosts use the OS
    /// local application data directory under <c>GalteVex/v2</c>.
    /// </summary>
    private static string ResolveDefaultRoot()
    {
        var overrideRoot = DefaultRootOverride;
        // A relative override is ignored, so a test setting cannot make the process write into its
        // working directory.
        if (!string.IsNullOrWhiteSpace(overrideRoot) && System.IO.Path.IsPathRooted(overrideRoot))
        {
            return overrideRoot;
        }
        if (IsBrowserRuntime())
        {
            return "/galtevex/v2";
        }
        var localData = EnsureAbsoluteBase(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        return System.IO.Path.Combine(localData, "GalteVex", "v2");
    }

    /// <summary>
    /// The SURVIVAL folder for the device-local health line
    /// (<c>worker.json</c> + <c>server.lock</c>): <c>%USERPROFILE%\GalteVex\v2</c>
    /// on Windows. It never reads <see cref="GroupContainerOverride"/>. The browser
    /// uses the virtual root; other hosts use the default root.
    /// </summary>
    private static string ResolveSurvivalRoot()
    {
        if (IsBrowserRuntime())
        {
            return "/galtevex/v2";
        }
        // On Windows the survival folder sits under the user profile rather than
        // LocalApplicationData, so it is kept apart from the default Root.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var profile = EnsureAbsoluteBase(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            return System.IO.Path.Combine(profile, "GalteVex", "v2");
        }
        return ResolveDefaultRoot();
    }

    /// <summary>
    /// The machine-wide folder for the tool-operated persistent caches — models,
    /// engines, runtimes — from environment defaults only (no App Group, no
    /// relocation pointer): <c>%USERPROFILE%\GalteVex\v2</c> on Windows, the virtual
    /// root in the browser, else the default root.
    /// </summary>
    private static string ResolveSharedCacheRoot()
    {
        if (IsBrowserRuntime())
        {
            return "/galtevex/v2";
        }
        // This mirrors ResolveSurvivalRoot on purpose, so on Windows the cache and the health line
        // share one user-profile folder.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var profile = EnsureAbsoluteBase(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            return System.IO.Path.Combine(profile, "GalteVex", "v2");
        }
        return ResolveDefaultRoot();
    }

    /// <summary>The default persistent cache folder this host would use before any relocation pointer is followed.</summary>
    public static string DefaultCacheRoot => ResolveSharedCacheRoot();

    /// <summary>
    /// True for the in-process browser host: the <c>RUNTIME_IDENTIFIER</c> app
    /// context value names browser/wasm, or the OS description names
    /// browser/emscripten.
    /// </summary>
    private static bool IsBrowserRuntime()
    {
        // The runtime identifier is checked first; the OS description is only the fallback when
        // that value is absent or names no browser target.
        if (AppContext.GetData("RUNTIME_IDENTIFIER") is string runtimeId &&
            !string.IsNullOrWhiteSpace(runtimeId) &&
            (runtimeId.Contains("browser", StringComparison.OrdinalIgnoreCase) ||
             runtimeId.Contains("wasm", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        var os = RuntimeInformation.OSDescription;
        return os.Contains("browser", StringComparison.OrdinalIgnoreCase) ||
               os.Contains("emscripten", StringComparison.OrdinalIgnoreCase);
    }
}
