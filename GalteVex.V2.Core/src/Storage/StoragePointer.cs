using System;
using System.Text.Json.Serialization;

namespace GalteVex.V2.Core.Storage;

/// <summary>
/// Active storage pointer document.
/// </summary>
/// <param name="ActiveRoot">Directory path for the current generation.</param>
/// <param name="Generation">Generation number.</param>
/// <param name="UpdatedUtc">Last update time in UTC.</param>
public sealed record StoragePointer(
    [property: JsonPropertyName("activeRoot")] string ActiveRoot,
    [property: JsonPropertyName("generation")] long Generation,
    [property: JsonPropertyName("updatedUtc")] DateTime UpdatedUtc);
