using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// Checks that the host has the memory a model needs before it is loaded.
/// </summary>
public interface IModelResourcePreflight
{
    /// <summary>Why the model would not fit now, or null when it fits or its size is unknown.</summary>
    string? Check(ModelDescriptor model);
}
