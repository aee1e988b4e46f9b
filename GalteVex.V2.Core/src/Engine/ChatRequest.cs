/*
 * Holds the inputs for one chat call in init-only properties: prompt text or prompt parts, earlier
 * turns, sampling settings with defaults, and optional tools, response format, seed, context
 * window and metadata.
 */
using System;
using System.Collections.Generic;
namespace GalteVex.V2.Core.Engine;
public sealed class ChatRequest
{
    public string Prompt { get; init; } = string.Empty;
    public string? SystemPrompt { get; init; }
    public double Temperature { get; init; } = 0.2;
    public double TopP { get; init; } = 0.95;
    public int MaxTokens { get; init; } = 1024;
    public double RepetitionPenalty { get; init; } = 1.10;
    public int? Seed { get; init; }
    public int? ContextWindow { get; init; }
    public string? ResponseFormatJson { get; init; }
    public IReadOnlyList<ToolDefinition>? Tools { get; init; }
    public string? ToolChoice { get; init; }
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }
    public IReadOnlyList<ChatContentPart>? PromptParts { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so readers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<ChatMessage> History { get; init; } = Array.Empty<ChatMessage>();
}
