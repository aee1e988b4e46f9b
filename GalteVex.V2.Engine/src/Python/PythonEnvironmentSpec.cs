using System.Collections.Generic;

namespace GalteVex.V2.Engine.Python;

/// <summary>
/// The complete Python dependency graph a plugin requires.
/// Combines version constraint + pip packages + pre-pip installs,
/// with an optional Conda environment description.
/// </summary>
public sealed record PythonEnvironmentSpec(
    string EnvName,
    PythonVersionRange PythonVersion,
    IReadOnlyList<string> PipRequirements,
    IReadOnlyList<PipInstallStep>? PreInstall = null,
    CondaEnvironmentSpec? Conda = null);
