using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>
/// Eine-Instanz-Modus für alle GalteVex-EXEs. Verhindert, dass der Explorer
/// pro Datei-Doppelklick einen Prozess startet, und leitet die
/// Datei an die laufende Instanz weiter (IPC via Named Pipe).
///
/// Benutzung am frühen Startpunkt der UI.Desktop-App (vor BuildAvaloniaApp):
/// <code>
/// var guard = SingleInstanceGuard.AcquireOrForward(appId, file,
///     SingleInstanceGuard.ReadSingleInstanceSetting(appId));
/// if (guard == null) return 0; // Argument an laufende Instanz weitergeleitet, Neustart blockiert.
/// // nach Avalonia-Start:
/// guard.StartServer(path =&gt; Dispatcher.UIThread.Post(() =&gt; OpenPath(path)));
/// // in BackgroundApp.OnExit(): guard.Dispose();
/// </code>
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex? _mutex;
    private readonly bool _ownsMutex;
    private readonly string _appId;
    private CancellationTokenSource? _serverCts;
    /// <summary>
    /// This is an Interlocked flag, 0 or 1, that makes Dispose run only once even when calls race.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// This is an Interlocked flag, 0 or 1, that is set on the first StartServer call.
    /// </summary>
    private int _serverStarted;

    private SingleInstanceGuard(string appId, Mutex? mutex, bool ownsMutex)
    {
        _appId = appId;
        _mutex = mutex;
        _ownsMutex = ownsMutex;
    }

    /// <summary>True if this process is the primary (single) instance.</summary>
    public bool IsPrimary => _ownsMutex;

    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so different user sessions each
    /// get their own primary instance.
    /// </summary>
    private static string MutexName(string appId) => $"Local\\GalteVex.v2.{appId}.singleinstance";
    private static string PipeName(string appId) => $"GalteVex.v2.{appId}.openfile";

    /// <summary>
    /// Versucht, den primären Instanz-Mutex zu halten. Ist eine andere Instanz
    /// bereits aktiv und der Einstellungsschalter eingeschaltet, wird das Datei-
    /// argument über Named Pipe weitergeleitet und <c>null</c> zurückgegeben.
    /// Ist der Schalter aus (oder schlägt die Weiterleitung fehl), läuft die neue Instanz
    /// normal weiter.
    /// </summary>
    public static SingleInstanceGuard? AcquireOrForward(string appId, string? pendingPath, bool singleInstance)
    {
        // An empty app id would give shared mutex and pipe names, so the guard is skipped and the
        // app runs as a normal instance.
        if (string.IsNullOrWhiteSpace(appId))
        {
            return new SingleInstanceGuard(appId ?? string.Empty, null, false);
        }

        // Environment override: explicit "force new instance" bypasses both mutex and pipe.
        var forceNew = string.Equals(
            Environment.GetEnvironmentVariable("GALTEVEX_NEW_INSTANCE"),
            "1", StringComparison.Ordinal);
        if (forceNew)
        {
            return new SingleInstanceGuard(appId, null, false);
        }

        // With the setting turned off, no mutex is created at all. A later instance with the
        // setting on will therefore not see this one and will become primary itself.
        if (!singleInstance)
        {
            return new SingleInstanceGuard(appId, null, false);
        }

        try
        {
            var mutex = new Mutex(false, MutexName(appId));
            bool owns;
            try
            {
                // Zero timeout makes this a non-blocking probe: the first process to take
                // ownership becomes primary, and later ones get false at once instead of waiting
                // for the owner to exit.
                owns = mutex.WaitOne(TimeSpan.Zero, false);
            }
            catch (AbandonedMutexException)
            {
                // Previous owner crashed without releasing — we now own it.
                owns = true;
            }
            catch
            {
                // WaitOne failed for some reason other than an abandoned mutex. This process then
                // runs unguarded rather than blocking startup.
                mutex.Dispose();
                return new SingleInstanceGuard(appId, null, false);
            }

            // Ownership covers both a normal acquire and a takeover of an abandoned mutex.
            if (owns)
            {
                return new SingleInstanceGuard(appId, mutex, true);
            }

            // Another instance owns it — close our mutex handle and forward.
            mutex.Dispose();
            if (TryForward(appId, pendingPath))
            {
                return null; // forwarded — caller must exit without creating UI
            }
            // Forwarding failed — run a regular second instance.
            return new SingleInstanceGuard(appId, null, false);
        }
        catch
        {
            // Lenient: any infrastructure failure leaves the normal multi-instance path.
            return new SingleInstanceGuard(appId, null, false);
        }
    }

    private static bool TryForward(string appId, string? pendingPath)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName(appId), PipeDirection.Out);
            // The connect timeout is in milliseconds. If the primary has not started its server
            // within 2 seconds, forwarding fails and this process keeps running as a second
            // instance.
            client.Connect(timeout: 2000);
            // A null path is sent as zero bytes, which only wakes the running instance with an
            // empty string.
            var bytes = Encoding.UTF8.GetBytes(pendingPath ?? string.Empty);
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Startet den Pipe-Server (nur für den primären Besitzer). Eingehende Pfade
    /// werden an <paramref name="onForwardedPath"/> übergeben (UI-Thread gewünscht).
    /// </summary>
    public void StartServer(Action<string> onForwardedPath)
    {
        // Only the mutex owner listens, so a secondary instance never competes for the pipe name.
        if (!_ownsMutex || onForwardedPath is null)
        {
            return;
        }

        // Only the first call starts the loop. Later calls return without replacing the callback
        // or the token source.
        if (Interlocked.CompareExchange(ref _serverStarted, 1, 0) != 0)
        {
            return;
        }

        _serverCts = new CancellationTokenSource();
        var ct = _serverCts.Token;
        _ = Task.Run(() => ServerLoopAsync(onForwardedPath, ct));
    }

    private async Task ServerLoopAsync(Action<string> onForwardedPath, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Only one server instance exists at a time, so forwarded paths are handled one
                // after another. A client that arrives between two loop passes is covered by its
                // 2-second connect timeout.
                using var server = new NamedPipeServerStream(
                    PipeName(_appId),
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                int bytesRead;
                string path;
                using (var ms = new MemoryStream())
                {
                    var buffer = new byte[4096];
                    // The message has no length prefix. The path ends when the client closes its
                    // end and ReadAsync returns 0, so each connection carries exactly one path.
                    while ((bytesRead = await server.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        ms.Write(buffer, 0, bytesRead);
                    }

                    // A client that sends no bytes still produces a call with an empty string.
                    // TryForward sends that when there is no pending path, so the handler must
                    // accept "".
                    path = Encoding.UTF8.GetString(ms.ToArray());
                }

                try
                {
                    onForwardedPath(path);
                }
                catch
                {
                    // Swallow — caller handles UI thread dispatch.
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose ends the loop. A cancelled wait or read does not
                // deliver a path.
                break;
            }
            catch
            {
                // Transient server error — short delay, then retry. Infrastructure must not fail.
                try { await Task.Delay(250, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }
    }

    /// <summary>
    /// Liest <c>shell.window.singleInstance</c> aus dem App-Settings-JSON.
    /// Rückgabe bei jedem Fehler: <paramref name="defaultValue"/> (Standard: true) —
    /// besser Eine-Instanz als Explorer-Zombie-Flut.
    /// </summary>
    public static bool ReadSingleInstanceSetting(string appId, string key = "shell.window.singleInstance", bool defaultValue = true)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return defaultValue;
            }

            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(baseDir))
            {
                return defaultValue;
            }

            var settingsPath = Path.Combine(baseDir, "GalteVex", "v2", "settings", $"{appId}.json");
            if (!File.Exists(settingsPath))
            {
                return defaultValue;
            }

            var json = File.ReadAllText(settingsPath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return defaultValue;
            }

            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return defaultValue;
            }

            if (!document.RootElement.TryGetProperty(key, out var value))
            {
                return defaultValue;
            }

            // Only JSON true or false counts. A string such as "true" or a number falls back to
            // defaultValue.
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => defaultValue
            };
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Liest einen generischen String-Einstellungswert (z. B. createThumbnails).
    /// Rückgabe bei Fehlern: null.
    /// </summary>
    public static string? ReadStringSetting(string appId, string key)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(baseDir))
            {
                return null;
            }

            var settingsPath = Path.Combine(baseDir, "GalteVex", "v2", "settings", $"{appId}.json");
            if (!File.Exists(settingsPath))
            {
                return null;
            }

            var json = File.ReadAllText(settingsPath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!document.RootElement.TryGetProperty(key, out var value))
            {
                return null;
            }

            // Non-string values such as true or 5 give null, not their text form.
            return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Release mutex + cancel pipe server. Idempotent.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancelling first stops the server loop before the token source is disposed.
        try { _serverCts?.Cancel(); } catch { }
        try { _serverCts?.Dispose(); } catch { }

        if (_ownsMutex && _mutex is not null)
        {
            // ReleaseMutex must run on the thread that acquired the mutex. On any other thread it
            // throws, and the exception is swallowed here.
            try { _mutex.ReleaseMutex(); } catch { }
        }
        try { _mutex?.Dispose(); } catch { }
    }
}
