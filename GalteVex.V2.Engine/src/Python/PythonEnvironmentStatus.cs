/*
 * Immutable record reporting whether a named environment at a given path is ready, with an
 * optional reason that defaults to null.
 */
namespace GalteVex.V2.Engine.Python;

public sealed record PythonEnvironmentStatus(
    string EnvName,
    string EnvironmentPath,
    bool IsReady,
    string? Reason = null);
