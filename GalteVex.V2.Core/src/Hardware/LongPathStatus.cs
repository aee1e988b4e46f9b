namespace GalteVex.V2.Core.Hardware;

/// <summary>Windows long-path support as read by <see cref="WindowsLongPaths.Probe"/>.</summary>
public enum LongPathStatus
{
    Enabled,
    Disabled,
    NotApplicable,
    Unknown,
}
