namespace GalteVex.V2.Core.Platform;

/// <summary>
/// Starts the app when the user logs in.
/// </summary>
public interface ILoginAutoStart
{
    bool IsSupported { get; }

    bool IsEnabled();

    /// <summary>Returns true when the change took effect.</summary>
    bool SetEnabled(bool enabled);
}
