/*
 * Registers and starts the App-Use automation host for the desktop shell, and can also run a
 * file-based request queue in a shared group container. AddV2AppUse wires a navigator that looks
 * up the shell view model lazily, plus a surface factory. StartV2AppUseHost keeps the consent flag
 * in sync with settings and starts the host runner in the background after a short delay.
 * StartV2AppUseGroupQueue polls a requests folder, gates each batch on licensing and consent, and
 * builds the surface once the first batch is permitted. ProcessGroupRequestAsync answers each
 * request file with a response file and then deletes the request.
 */
using GalteVex.V2.UI.Desktop.ViewModels;
using GalteVex.V2.AppUse.Desktop;
using GalteVex.V2.Core.Licensing;
using CalriLio.Abstractions;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Storage;
using CalriLio.Sdk;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;

namespace GalteVex.V2.UI.Desktop.AppUse;

/// <summary>
/// Wires the App-Use host onto the V2 desktop shell: navigation through the shell ViewModel,
/// a <see cref="GenericShellAppUseSurface"/> for automation, and an optional shared-storage request queue.
/// </summary>
public static class V2AppUseExtensions
{
    /// <summary>
    /// Only the exact value "1" disables App-Use; any other value, such as "true", leaves it on.
    /// </summary>
    public const string DisableEnvVar = "GALTEVEX_DISABLE_APPUSE";

    /// <summary>
    /// App-Use feature id for the subscription gate.
    /// </summary>
    public const string AppUseFeatureId = "appuse";

    /// <summary>
    /// Registers the shell navigator and the App-Use host.
    /// </summary>
    public static IServiceCollection AddV2AppUse(
        this IServiceCollection services,
        string appId,
        string appName,
        string appVersion,
        bool observeUserActions = true,
        Action<GalteVexAppUseOptions>? configure = null)
    {
        // The factory resolves the shell per call with GetService, so the adapter works before the
        // shell view model exists. The interface registration reuses this same singleton.
        services.AddSingleton<ShellNavigatorAdapter>(sp => new ShellNavigatorAdapter(() => sp.GetService<ShellViewModel>()));
        services.AddSingleton<IAppUseNavigator>(sp => sp.GetRequiredService<ShellNavigatorAdapter>());
        services.AddGalteVexAppUseHost(opts =>
        {
            opts.AppId = appId;
            opts.AppName = appName;
            opts.AppVersion = appVersion;
            opts.ObserveUserActions = observeUserActions;
            // The navigator is passed as a factory, not a resolved instance, so the surface does
            // the lookup itself.
            opts.SurfaceFactory = sp => new GenericShellAppUseSurface(
                appName,
                appVersion,
                sp.GetRequiredService<ElementRegistry>(),
                () => sp.GetService<IAppUseNavigator>(),
                sp.GetRequiredService<IAppUseEventChannel>(),
                sp.GetServices<IAppUseSpecContributor>(),
                sp);
            // This runs after the defaults above, so the caller's configure can override any of
            // them.
            configure?.Invoke(opts);
        });
        return services;
    }

    /// <summary>
    /// Start the App-Use host against the built service provider.
    /// Disable for a run with GALTEVEX_DISABLE_APPUSE=1.
    /// </summary>
    public static void StartV2AppUseHost(this IServiceProvider services, string appName)
    {
        if (Environment.GetEnvironmentVariable(DisableEnvVar) == "1")
        {
            var msg = $"{appName}: App-Use host disabled by GALTEVEX_DISABLE_APPUSE=1 — automation surface not started.";
            var log = services.GetService<ILoggerFactory>()?.CreateLogger("GalteVex.V2.AppUse");
            if (log is not null) log.LogInformation("{Message}", msg);
            else Console.WriteLine(msg);
            return;
        }

        // The consent flag follows the persisted Settings toggle, live.
        var settings = services.GetService<IAppSettingsStore>();
        if (settings is not null)
        {
            // The setting is read once with a default of true, and the handler re-reads it
            // whenever that key changes, so a toggle takes effect without a restart. With no
            // settings store, ConsentEnabled is left as it was.
            AppUseUserActions.ConsentEnabled = settings.Get("AppUse.ObserveUserActions", true);
            settings.Changed += (_, e) =>
            {
                if (e.Key == "AppUse.ObserveUserActions")
                    AppUseUserActions.ConsentEnabled = settings.Get("AppUse.ObserveUserActions", true);
            };
        }

        // The caller returns at once. After 500 ms the runner starts, and a startup failure is
        // only written to stderr and the trace, never thrown.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500));
            try
            {
                await services.GetRequiredService<IAppUseHostRunner>().StartAsync();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{appName} App-Use host failed to start: {ex.Message}");
                GalteVexAppUseHostExtensions.TraceAppUse(appName, $"host FAILED to start: {ex}");
            }
        });
    }

    // --- App-Use group queue ---
    //
    // Contract:
    //   request  <queue>/requests/<opId>.json:
    //            { "id", "tool", "control"?, "value"?, "screen"? }
    //   response <queue>/responses/<opId>.json (written as .tmp, then moved in place).
    //            Fields: id, tool, ok, detail, value (raw read value, or the JSON of the
    //            app.read_screen snapshot), ts (UTC).
    //   tools    app.navigate(screen) | app.set_value(control,value) |
    //            app.invoke(control) | app.get_value(control) | app.read_screen
    //   errors   unknown tool → responded with ok=false, "unknown_tool: <name>".
    //
    // Every batch is gated on the "appuse" feature entitlement and the consent setting
    // (AppUse.ObserveUserActions); denied requests are answered with the reason and the
    // loop keeps polling.

    private static CancellationTokenSource? _groupQueueCts;

    /// <summary>
    /// Start the App-Use group request queue. No-op when GALTEVEX_DISABLE_APPUSE=1, when no
    /// group container is set for this launch, or when shared storage or the App-Use options
    /// are unavailable.
    /// </summary>
    public static void StartV2AppUseGroupQueue(this IServiceProvider services)
    {
        if (Environment.GetEnvironmentVariable(DisableEnvVar) == "1") return;
        // The queue runs only when a group container override is set. The storage must be the
        // concrete SharedStorage because its AppUseQueue path is used below.
        if (string.IsNullOrEmpty(SharedStorage.GroupContainerOverride)) return;
        if (services.GetService<ISharedStorage>() is not SharedStorage storage) return;
        var options = services.GetService<GalteVexAppUseOptions>();
        if (options is null) return;

        var license = services.GetService<ILicenseService>();
        var settings = services.GetService<IAppSettingsStore>();
        var log = services.GetService<ILoggerFactory>()?.CreateLogger("GalteVex.V2.AppUse.GroupQueue");

        var requestsDir = Path.Combine(storage.AppUseQueue, "requests");
        var responsesDir = Path.Combine(storage.AppUseQueue, "responses");
        Directory.CreateDirectory(requestsDir);
        Directory.CreateDirectory(responsesDir);

        _groupQueueCts = new CancellationTokenSource();
        var ct = _groupQueueCts.Token;

        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(600), ct).ConfigureAwait(false);
            // The surface is built on the first batch that passes the gate and is reused
            // afterwards. It stays null while requests are denied or setup fails, so a later batch
            // retries.
            IAppUseSurface? surface = null;

            log?.LogInformation("App-Use group queue: watching {Dir} (gated on Pro + consent)", requestsDir);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Ordinal sorting handles requests in file-name order regardless of culture,
                    // so 0001.json comes before 0002.json.
                    var files = Directory.GetFiles(requestsDir, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray();
                    if (files.Length > 0)
                    {
                        // Entitlement and consent are checked once per non-empty batch, so a
                        // change applies from the next poll.
                        var isEntitled = license is not null && await license.HasFeatureAsync(AppUseFeatureId, ct).ConfigureAwait(false);
                        var consentOn = settings is null || settings.Get("AppUse.ObserveUserActions", true);
                        // The first failing check wins: missing licence service, then no
                        // entitlement, then consent off. A missing settings store counts as
                        // consent on.
                        string? deny = license is null ? "not_entitled: licensing unavailable"
                            : !isEntitled ? "not_entitled: App-Use requires an active Pro subscription"
                            : !consentOn ? "consent_off: App-Use automation is turned off in Settings"
                            : null;

                        if (deny is null && surface is null)
                        {
                            try
                            {
                                // If enabling the scope or building the surface throws, the whole
                                // batch is answered with an error instead of being left on disk.
                                services.GetService<AppUseAutomationScope>()?.Enable();
                                surface = options.SurfaceFactory(services);
                            }
                            catch (Exception setupEx)
                            {
                                log?.LogInformation(setupEx, "App-Use group queue: surface build failed");
                                deny = "error: surface unavailable";
                            }
                        }

                        // Files are processed even when denied, so denied requests are answered
                        // and removed rather than picked up again on every poll.
                        foreach (var reqPath in files)
                            await ProcessGroupRequestAsync(surface, reqPath, responsesDir, deny, log, ct).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) { log?.LogDebug(ex, "App-Use group queue poll error"); }

                // Polls every 750 ms; cancellation during this wait ends the loop.
                try { await Task.Delay(TimeSpan.FromMilliseconds(750), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }, ct);
    }

    private static async Task ProcessGroupRequestAsync(
        IAppUseSurface? surface, string reqPath, string responsesDir, string? denyReason, ILogger? log, CancellationToken ct)
    {
        // The file name serves as the fallback id and the fallback response file name.
        var opId = Path.GetFileNameWithoutExtension(reqPath);
        var id = opId;
        string? tool = null, value = null;
        bool ok;
        string detail;
        try
        {
            var raw = await File.ReadAllTextAsync(reqPath, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A non-empty string "id" in the body replaces the file-name id. A non-string value
            // makes GetString throw, which yields an error response.
            if (root.TryGetProperty("id", out var idEl) && idEl.GetString() is { Length: > 0 } idStr) id = idStr;
            tool = root.TryGetProperty("tool", out var toolEl) ? toolEl.GetString() : null;
            var control = root.TryGetProperty("control", out var ctrlEl) ? ctrlEl.GetString() : null;
            var reqValue = root.TryGetProperty("value", out var valEl) ? valEl.GetString() : null;
            var screen = root.TryGetProperty("screen", out var scrEl) ? scrEl.GetString() : null;

            // The body is still parsed when denied, so id and tool are echoed back, but no tool
            // runs.
            if (denyReason is not null || surface is null)
            {
                ok = false; detail = denyReason ?? "error: surface unavailable";
            }
            else switch (tool)
            {
                case "app.navigate":
                    var nav = await surface.NavigateAsync(screen ?? "", ct); ok = nav.Ok; detail = nav.Detail; break;
                case "app.set_value":
                    var setV = await surface.SetValueAsync(control ?? "", reqValue, ct); ok = setV.Ok; detail = setV.Detail; break;
                case "app.invoke":
                    var inv = await surface.InvokeAsync(control ?? "", ct); ok = inv.Ok; detail = inv.Detail; break;
                case "app.get_value":
                    var getV = await surface.GetValueAsync(control ?? "", ct); ok = getV.Ok; detail = getV.Detail;
                    if (getV.Ok) value = getV.Detail; // raw control value as the machine field
                    break;
                case "app.read_screen":
                    var snap = await surface.ReadScreenAsync(ct);
                    // read_screen always reports ok, and its value field carries the serialized
                    // snapshot.
                    ok = true; detail = "ok"; value = JsonSerializer.Serialize(snap);
                    break;
                default:
                    // A request with no tool gets "unknown_tool: " with nothing after it.
                    ok = false; detail = "unknown_tool: " + tool;
                    break;
            }
        }
        catch (Exception ex)
        {
            // Parse errors, non-string fields and tool exceptions all become ok=false responses,
            // so the request is still answered.
            ok = false; detail = "error: " + ex.Message;
        }

        // Response: write .tmp then move over (consumer reads the .json only).
        try
        {
            var respPath = Path.Combine(responsesDir, id + ".json");
            // The id comes from the request body, so it may resolve outside the responses folder.
            // For example, "../x" resolves to the queue folder, and in that case the file-name op
            // id is used instead.
            if (!IsDirectChildOf(responsesDir, respPath))
                respPath = Path.Combine(responsesDir, opId + ".json");
            var tmp = respPath + ".tmp";
            var body = JsonSerializer.Serialize(new { id, tool, ok, detail, value, ts = DateTimeOffset.UtcNow });
            await File.WriteAllTextAsync(tmp, body, ct).ConfigureAwait(false);
            // File.Move without overwrite throws if the target exists, so an earlier response with
            // the same name is removed first.
            if (File.Exists(respPath)) File.Delete(respPath);
            File.Move(tmp, respPath);
        }
        catch (Exception ex) { log?.LogDebug(ex, "App-Use group queue: write response failed for {Id}", id); }

        // The request is deleted even if writing the response failed, so it is not retried. Delete
        // errors are ignored, and a file that cannot be deleted is processed again on the next
        // poll.
        try { File.Delete(reqPath); } catch { }
    }

    private static bool IsDirectChildOf(string dir, string path)
    {
        // Compares the full parent path with the full base path, trailing separators trimmed,
        // ordinally. For example, responses/abc.json passes, while responses/sub/abc.json does
        // not.
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (parent is null) return false;
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        return string.Equals(Path.TrimEndingDirectorySeparator(parent), baseDir, StringComparison.Ordinal);
    }
}
