namespace GalteVex.V2.Core.Storage;

/// <summary>Stage reported in <see cref="RelocationProgress"/>.</summary>
public enum RelocationStage
{
    Quiescing,
    Copying,
    Switching,
    Committed,
}
