using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.AppUse.Desktop;

public static class AppUseLocalEndpointSettings
{
    public const string EnabledKey = "appuse.localEndpoint.enabled";
    public const string AllowGalteVexKey = "appuse.localControl.allowGalteVex";
    public const string AllowOtherAppsKey = "appuse.localControl.allowOtherApps";

    /// <summary>
    /// A missing store means nothing is enabled; otherwise the GalteVex toggle defaults on and the
    /// other-apps toggle defaults off.
    /// </summary>
    public static bool AnyLocalControlEnabled(IAppSettingsStore? settings)
        => settings is not null
            && (settings.Get<bool>(AllowGalteVexKey, defaultValue: true)
                || settings.Get<bool>(AllowOtherAppsKey, defaultValue: false));

    /// <summary>
    /// Promote the retired master-toggle preference into the new pair.
    /// A stored true meant "other apps allowed" historically, so that
    /// polarity is preserved exactly. Absent preference is a no-op so
    /// fresh installs fall through to the per-setting defaults.
    /// </summary>
    public static async Task MigrateAsync(IAppSettingsStore? settings, CancellationToken ct = default)
    {
        if (settings is null || !settings.Contains(EnabledKey))
        {
            return;
        }
        try
        {
            // When stored as true, both new toggles are set on; when false, only the old key is
            // removed, so the pair keeps its defaults.
            var wasEnabled = settings.Get<bool>(EnabledKey, defaultValue: false);
            if (wasEnabled)
            {
                await settings.SetAsync(AllowOtherAppsKey, true, ct).ConfigureAwait(false);
                await settings.SetAsync(AllowGalteVexKey, true, ct).ConfigureAwait(false);
            }
            // Removal comes last so that a failed write leaves the old key in place and the
            // migration runs again next time.
            await settings.RemoveAsync(EnabledKey, ct).ConfigureAwait(false);
        }
        catch
        {
            // best-effort; the pair defaults still apply
        }
    }
}
