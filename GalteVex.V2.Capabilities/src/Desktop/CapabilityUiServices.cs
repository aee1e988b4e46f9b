namespace GalteVex.V2.Capabilities.UI.Desktop;

/// <summary>Turns the capability UI on once the app's window services are up.</summary>
public static class CapabilityUiServices
{
    /// <summary>The app's services while the capability UI is on; null before.</summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>From now on attended requests are rendered for the user.</summary>
    public static void UseCapabilityUi(IServiceProvider services)
        => Services = services ?? throw new ArgumentNullException(nameof(services));
}
