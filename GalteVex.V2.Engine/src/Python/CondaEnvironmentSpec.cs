/*
 * Immutable record describing a conda environment: a required package list, plus channels and
 * post-install commands that are optional and null by default.
 */
using System.Collections.Generic;

namespace GalteVex.V2.Engine.Python;

public sealed record CondaEnvironmentSpec(
    IReadOnlyList<string> Packages,
    IReadOnlyList<string>? Channels = null,
    IReadOnlyList<string>? PostInstallCommands = null);
