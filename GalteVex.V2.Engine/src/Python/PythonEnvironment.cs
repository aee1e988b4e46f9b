/*
 * Immutable record pairing an environment name and Python version range with its directory path
 * and interpreter path.
 */
namespace GalteVex.V2.Engine.Python;

public sealed record PythonEnvironment(
    string EnvName,
    PythonVersionRange PythonVersion,
    string EnvironmentPath,
    string PythonExecutablePath);
