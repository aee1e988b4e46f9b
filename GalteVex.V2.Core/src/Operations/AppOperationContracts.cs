/*
 * Immutable records for app operations: a request names an operation with string parameters and
 * targets documents by id, optional expected version and block ranges; a result reports success,
 * change counts and messages; snapshots hold each document's block texts.
 */
using System;
using System.Collections.Generic;

namespace GalteVex.V2.Core.Operations;

public sealed record AppOperationRange(
    string BlockId,
    int Start,
    int Length,
    string? ExpectedText = null);

public sealed record AppOperationDocumentTarget(
    string DocumentId,
    string? ExpectedVersion,
    IReadOnlyList<AppOperationRange> Ranges);

public sealed record AppOperationRequest(
    string OperationId,
    IReadOnlyList<AppOperationDocumentTarget> Targets,
    IReadOnlyDictionary<string, string> Parameters);

public sealed record AppOperationResult(
    bool Succeeded,
    int DocumentsChanged,
    int RangesChanged,
    IReadOnlyList<string> Messages)
{
    /// <summary>
    /// The params array becomes Messages directly, so calling with no messages yields an empty
    /// list.
    /// </summary>
    public static AppOperationResult Success(
        int documentsChanged = 0,
        int rangesChanged = 0,
        params string[] messages)
        => new(true, documentsChanged, rangesChanged, messages);

    /// <summary>
    /// Failure always reports zero documents and ranges changed.
    /// </summary>
    public static AppOperationResult Failure(params string[] messages)
        => new(false, 0, 0, messages);
}

public sealed record AppOperationBlockSnapshot(
    string BlockId,
    string Text,
    int AllowedStart = 0,
    int? AllowedLength = null);

public sealed record AppOperationDocumentSnapshot(
    string DocumentId,
    string Name,
    string? Version,
    IReadOnlyList<AppOperationBlockSnapshot> Blocks);
