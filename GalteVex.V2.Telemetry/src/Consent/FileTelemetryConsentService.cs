using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Platform;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Core.Telemetry;

namespace GalteVex.V2.Telemetry.Consent;

/// <summary>
/// Stores the telemetry and error-reporting choices in a JSON file; the default depends on region
/// and platform.
/// </summary>
public sealed class FileTelemetryConsentService : ITelemetryConsentService
{
    // Regions that require an affirmative opt-in (GDPR/UK DPA/CASL/LGPD equivalent).
    // Everyone else defaults to enabled; either way the user can flip it in Preferences.
    private static readonly HashSet<string> OptInRegions = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE",
        "IT", "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE", "IS",
        "LI", "NO", "CH", "GB", "UK", "CA", "BR"
    };

    private readonly string _path;
    private ConsentFile _state;

    public event EventHandler? Changed;

    public FileTelemetryConsentService(ISharedStorage storage)
    {
        // Consent lives under user data; a file left in the older telemetry
        // folder is copied over once.
        string metaDir = storage.Ensure(Path.Combine(storage.UserData, "telemetry"));
        _path = Path.Combine(metaDir, "consent.json");
        string legacy = Path.Combine(storage.Telemetry, "consent.json");
        if (!File.Exists(_path) && File.Exists(legacy) && !string.Equals(_path, legacy, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Copy(legacy, _path); } catch { /* best effort; Load falls through to the defaults below on a missing file */ }
        }
        // The culture region is used first and the OS region only when the culture name is blank
        // or invalid, so the formatting culture can decide the default.
        string region = ResolveCurrentRegion();
        // iOS and sandboxed macOS builds also default to off.
        RequiresExplicitOptIn = OptInRegions.Contains(region)
            || OperatingSystem.IsIOS()
            || AppSandbox.IsMacSandboxed;
        // The region default applies only when no file can be read; a saved choice always takes
        // precedence.
        _state = Load(_path, defaultEnabled: !RequiresExplicitOptIn);
    }

    public bool TelemetryEnabled => _state.Telemetry;
    public bool ErrorReportingEnabled => _state.ErrorReporting;
    public bool RequiresExplicitOptIn { get; }

    /// <summary>
    /// The file is written before Changed is raised, so handlers that reload state see the new
    /// value. A failed write leaves _state already updated in memory and raises no event.
    /// </summary>
    public async Task SetConsentAsync(bool telemetry, bool errorReporting, CancellationToken ct = default)
    {
        _state = new ConsentFile { Telemetry = telemetry, ErrorReporting = errorReporting, DecidedUtc = DateTime.UtcNow };
        await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(_state), ct);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public Task RequestErasureAsync(CancellationToken ct = default)
    {
        // Locally, an erasure request turns off both telemetry and error reporting.
        return SetConsentAsync(telemetry: false, errorReporting: false, ct);
    }

    private static string ResolveCurrentRegion()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(CultureInfo.CurrentCulture.Name))
                return new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName;
        }
        catch { /* fall back to the OS region below */ }
        return RegionInfo.CurrentRegion.TwoLetterISORegionName;
    }

    private static ConsentFile Load(string path, bool defaultEnabled)
    {
        if (File.Exists(path))
        {
            try
            {
                ConsentFile? existing = JsonSerializer.Deserialize<ConsentFile>(File.ReadAllText(path));
                // A file that parses is used as it is, even when DecidedUtc is empty.
                if (existing is not null)
                    return existing;
            }
            catch { /* fall through to defaults */ }
        }
        return new ConsentFile { Telemetry = defaultEnabled, ErrorReporting = defaultEnabled };
    }

    private sealed class ConsentFile
    {
        public bool Telemetry { get; set; }
        public bool ErrorReporting { get; set; }
        public DateTime? DecidedUtc { get; set; }
    }
}
