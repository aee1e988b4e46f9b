namespace GalteVex.V2.Classification;

/// <summary>The aspects one classification call is constrained to, in prompt order.</summary>
public sealed record AspectSchema(IReadOnlyList<ClassificationAspect> Aspects)
{
    /// <summary>One line per aspect for the system prompt: id, name, instruction and allowed values.</summary>
    public string BuildPromptGuidance() => string.Join("\n", Aspects.Select(a =>
        $"- {a.Id} ({a.DisplayName}): {a.Description}".TrimEnd() + a.Kind switch
        {
            AspectKind.SingleSelect => " SELECT exactly one of: " + string.Join(" | ", a.Choices),
            AspectKind.MultiSelect => " SELECT any of: " + string.Join(" | ", a.Choices),
            AspectKind.Dates => " Open: dates as \"kind:YYYY-MM-DD\".",
            _ => " Open: extract concise value(s).",
        }));
}
