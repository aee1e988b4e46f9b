/*
 * Immutable record for one pip install of a package list; the index URL defaults to null, build
 * isolation to false and dependency inclusion to true.
 */
using System.Collections.Generic;

namespace GalteVex.V2.Engine.Python;

public sealed record PipInstallStep(
    IReadOnlyList<string> Packages,
    string? IndexUrl = null,
    bool BuildIsolation = false,
    bool IncludeDeps = true);
