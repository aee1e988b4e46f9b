namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// Checks that the host has the memory a model needs before it is loaded.
/// </summary>
public interface IModelResourcePreflight
{
}
