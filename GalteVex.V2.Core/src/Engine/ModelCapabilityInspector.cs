/*
 * Derives a model's capability flags from its descriptor using two kinds of test. Modalities and
 * tags must equal a known word, ignoring case, while the key, display name and family name are
 * searched for known substrings. Embedding detection runs first and ends the check. Otherwise
 * Vision, Audio, Tools and Reasoning are OR'd in, and Chat is always added. SupportsTools,
 * SupportsVision, IsMultiModal and PassesFilter each rebuild the flags from scratch, and the class
 * keeps no state between calls.
 */
using System;
using System.Collections.Generic;

namespace GalteVex.V2.Core.Engine;

public static class ModelCapabilityInspector
{
    public static ModelCapabilities GetCapabilities(ModelDescriptor model)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));

        var capabilities = ModelCapabilities.None;
        // Null lists set through init are replaced with empty arrays so HasAny can loop over them
        // without null checks.
        var tags = model.Tags ?? Array.Empty<string>();
        var modalities = model.Modalities ?? Array.Empty<string>();
        // The key takes part in matching only through its string form.
        var key = model.Key.ToString();

        // A match returns Embedding alone, with no Chat or other flag, so a model with both an
        // "embed" tag and a "vision" modality reports only Embedding.
        if (HasAny(modalities, "embedding", "embed") ||
            HasAny(tags, "embedding", "embed", "embeddings") ||
            LooksLikeEmbedding(key) ||
            LooksLikeEmbedding(model.DisplayName))
        {
            return ModelCapabilities.Embedding;
        }

        if (HasAny(modalities, "vision", "image", "images") ||
            HasAny(tags, "vision", "multimodal"))
        {
            capabilities |= ModelCapabilities.Vision;
        }

        if (HasAny(modalities, "audio", "speech") ||
            HasAny(tags, "audio"))
        {
            capabilities |= ModelCapabilities.Audio;
        }

        // Name heuristics let untagged models qualify: a DisplayName of "Mistral 7B" with no tags
        // still gets Tools.
        if (HasAny(tags, "tools", "tool-use", "tool-calling", "function-calling", "functions", "agent", "agentic") ||
            LooksLikeToolCapable(key) ||
            LooksLikeToolCapable(model.DisplayName) ||
            LooksLikeToolCapable(model.FamilyDisplayName))
        {
            capabilities |= ModelCapabilities.Tools;
        }

        if (IsReasoning(model))
        {
            capabilities |= ModelCapabilities.Reasoning;
        }

        // Every model that reaches this point gets Chat, even if no other flag matched.
        capabilities |= ModelCapabilities.Chat;
        return capabilities;
    }

    public static bool IsReasoning(ModelDescriptor model)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));

        return HasAny(model.Tags ?? Array.Empty<string>(), "reasoning", "thinking", "cot", "chain-of-thought") ||
               IsReasoning(model.Key.ToString()) ||
               IsReasoning(model.DisplayName) ||
               IsReasoning(model.FamilyDisplayName);
    }

    /// <summary>
    /// Lowercases the identifier and tests it against reasoning-model substrings and a bare
    /// o1/o3/o4 prefix, so null, empty or whitespace input gives false.
    /// </summary>
    public static bool IsReasoning(string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId)) return false;

        var id = modelId!.ToLowerInvariant();

        return id.Contains("deepseek-r1")
            || id.Contains("deepseek_r1")
            || id.Contains("deepseek-reasoner")
            || id.Contains("qwq")
            || (id.Contains("qwen3") && id.Contains("thinking"))
            || id.Contains("magistral")
            || id.Contains("phi-4-reasoning")
            || id.Contains("phi4-reasoning")
            || id.Contains("reasoning")
            || id.Contains("thinking")
            || id.Contains("marco-o1")
            || id.Contains("/o1")
            || id.Contains("/o3")
            || id.Contains("/o4")
            || StartsWithModelToken(id, "o1")
            || StartsWithModelToken(id, "o3")
            || StartsWithModelToken(id, "o4")
            || EndsWithToken(id, "-r1")
            || EndsWithToken(id, "_r1")
            || id.Contains("-r1-")
            || id.Contains("/r1");
    }

    public static bool SupportsTools(ModelDescriptor model)
        => GetCapabilities(model).HasFlag(ModelCapabilities.Tools);

    public static bool SupportsVision(ModelDescriptor model)
        => GetCapabilities(model).HasFlag(ModelCapabilities.Vision);

    public static bool IsMultiModal(ModelDescriptor model)
    {
        var capabilities = GetCapabilities(model);
        return capabilities.HasFlag(ModelCapabilities.Vision) || capabilities.HasFlag(ModelCapabilities.Audio);
    }

    /// <summary>
    /// The model is read only for filters other than All, so a null model passes All but throws for
    /// the others. Filter values not listed here pass.
    /// </summary>
    public static bool PassesFilter(ModelDescriptor model, ModelCapabilityFilter filter)
    {
        return filter switch
        {
            ModelCapabilityFilter.All => true,
            ModelCapabilityFilter.NonReasoning => !GetCapabilities(model).HasFlag(ModelCapabilities.Embedding) && !IsReasoning(model),
            ModelCapabilityFilter.ReasoningOnly => IsReasoning(model),
            ModelCapabilityFilter.ToolCapable => SupportsTools(model),
            _ => true
        };
    }

    /// <summary>
    /// Public so raw strings can be checked without a descriptor. A null or whitespace value gives
    /// false.
    /// </summary>
    public static bool LooksLikeToolCapable(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var lower = value!.ToLowerInvariant();
        return lower.Contains("llama3.1")
            || lower.Contains("llama-3.1")
            || lower.Contains("llama 3.1")
            || lower.Contains("llama3.2")
            || lower.Contains("llama-3.2")
            || lower.Contains("llama 3.2")
            || lower.Contains("llama3.3")
            || lower.Contains("llama-3.3")
            || lower.Contains("llama 3.3")
            || lower.Contains("qwen2.5")
            || lower.Contains("qwen-2.5")
            || lower.Contains("qwen 2.5")
            || lower.Contains("qwen3")
            || lower.Contains("qwen-3")
            || lower.Contains("mistral")
            || lower.Contains("mixtral")
            || lower.Contains("ministral")
            || lower.Contains("command-r")
            || lower.Contains("command r")
            || lower.Contains("firefunction")
            || lower.Contains("hermes")
            || lower.Contains("functionary")
            || lower.Contains("granite3")
            || lower.Contains("granite-3")
            || lower.Contains("granite 3")
            || lower.Contains("gpt-4")
            || lower.Contains("gpt4")
            || lower.Contains("gpt-3.5")
            || lower.Contains("claude")
            || lower.Contains("gemini")
            || lower.Contains("phi-4")
            || lower.Contains("phi4");
    }

    private static bool LooksLikeEmbedding(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var lower = value!.ToLowerInvariant();
        // "bge-", "gte-" and "e5-" need the hyphen, so "bge-small" matches but a bare "bge" does
        // not.
        return lower.Contains("embed")
            || lower.Contains("minilm")
            || lower.Contains("nomic-embed")
            || lower.Contains("bge-")
            || lower.Contains("gte-")
            || lower.Contains("e5-");
    }

    /// <summary>
    /// Only each value is lowercased, so needles must already be lowercase. Matching is by whole
    /// value, not substring, so a tag "Vision-Language" does not match "vision". Null and empty
    /// entries are skipped.
    /// </summary>
    private static bool HasAny(IReadOnlyList<string> values, params string[] needles)
    {
        foreach (var value in values)
        {
            if (string.IsNullOrEmpty(value))
                continue;

            var lower = value.ToLowerInvariant();
            foreach (var needle in needles)
            {
                if (lower == needle)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Expects an already lowercased id because the comparison is ordinal. A token that fills the
    /// whole id counts as a match.
    /// </summary>
    private static bool StartsWithModelToken(string lowerId, string token)
    {
        if (!lowerId.StartsWith(token, StringComparison.Ordinal))
            return false;

        if (lowerId.Length == token.Length)
            return true;

        var next = lowerId[token.Length];
        return next is '-' or '_' or '.' or '/' or ' ';
    }

    private static bool EndsWithToken(string lowerId, string token)
        => lowerId.EndsWith(token, StringComparison.Ordinal);
}
