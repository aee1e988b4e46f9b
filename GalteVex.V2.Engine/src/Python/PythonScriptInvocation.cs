/*
 * Immutable record describing a run of one script inside a named environment.
 */
using System;
using System.Collections.Generic;
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Python;

/// <summary>
/// Arguments, extra environment variables, working directory and a DownloadProgress reporter are
/// optional and null by default; record equality compares the list and dictionary by reference, not
/// by contents.
/// </summary>
public sealed record PythonScriptInvocation(
    string EnvName,
    string ScriptPath,
    IReadOnlyList<string>? Arguments = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    string? WorkingDirectory = null,
    IProgress<DownloadProgress>? Progress = null);
