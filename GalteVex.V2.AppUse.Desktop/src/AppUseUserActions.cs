/*
 * Forwards user actions to the host's current observer unless consent is off or this thread is
 * inside an actuation scope, so programmatic actuation is not recorded as user input.
 */
namespace GalteVex.V2.AppUse.Desktop;

public static class AppUseUserActions
{
    public const string ConsentSettingKey = "AppUse.ObserveUserActions";

    public static IAppUseHostRunner? Host { get; set; }

    public static bool ConsentEnabled { get; set; } = true;

    public static void Record(
        string action,
        string? elementKey = null,
        string? value = null,
        IReadOnlyDictionary<string, object?>? extra = null)
    {
        if (!ConsentEnabled)
        {
            return;
        }
        if (AppUseActuationScope.IsActuating)
        {
            return;
        }
        Host?.Current?.Observer.RecordUserAction(action, elementKey, value, extra);
    }
}
