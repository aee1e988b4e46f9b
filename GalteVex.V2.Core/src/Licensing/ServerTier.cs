namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Root server subscription tier; Free is value 0, the default of a plan that sets none.
/// </summary>
public enum ServerTier
{
    Free,
    Personal,
    Commercial,
    Enterprise,
}
