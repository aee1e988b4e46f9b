namespace GalteVex.V2.Core.Updates;

public static class AppUpdateGateDecision
{
    /// <summary>
    /// Block for a mandatory update, suggest any other update, and do nothing when updates are
    /// off or none is waiting.
    /// </summary>
    public static UpdateGateAction Decide(AppUpdateCheckResult check, AppUpdateOptions options)
    {
        if (!options.Enabled || !check.UpdateAvailable) return UpdateGateAction.None;
        return check.Mandatory ? UpdateGateAction.Block : UpdateGateAction.Suggest;
    }
}
