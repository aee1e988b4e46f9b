/*
 * Carries the key of a setting that was just set or removed.
 */
namespace GalteVex.V2.Core.Settings;

public sealed class AppSettingChangedEventArgs : EventArgs
{
    public AppSettingChangedEventArgs(string key) => Key = key;

    public string Key { get; }
}
