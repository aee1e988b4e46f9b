namespace GalteVex.V2.Core.Engine;

/// <summary>
/// How urgent a piece of AI work is; servers may hold back Background and Maintenance work.
/// </summary>
public enum AiWorkClass
{
    Interactive,
    Background,
    Maintenance,
}
