/*
 * Host operating system in HardwareProfile.Os, where Unknown is the default.
 */
namespace GalteVex.V2.Core.Hardware;

public enum HostOs
{
    Windows,
    Mac,
    Linux,
    Unknown,
}
