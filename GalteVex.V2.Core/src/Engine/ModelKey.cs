namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Names one model variant on one runtime. The text form is <c>runtime/model/variant</c>, e.g.
/// <c>cloud-openai/gpt-image-1/default</c>; the model id may itself contain slashes.
/// </summary>
public readonly record struct ModelKey(string RuntimeId, string ModelId, string VariantId)
{
    /// <summary>
    /// The name the runtime's own API takes: the model id, plus <c>:variant</c> unless the variant
    /// is empty or "default" (e.g. <c>llama3.2:3b</c>).
    /// </summary>
    public string WireId =>
        string.IsNullOrEmpty(VariantId) || VariantId == "default" ? ModelId : $"{ModelId}:{VariantId}";

    public override string ToString() => $"{RuntimeId}/{ModelId}/{VariantId}";

    /// <summary>
    /// Reads the text form: runtime before the first slash, variant after the last, model in
    /// between. Null, blank or text with an empty part gives false and a default key.
    /// </summary>
    public static bool TryParse(string? text, out ModelKey key)
    {
        key = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var first = text.IndexOf('/');
        var last = text.LastIndexOf('/');
        if (first <= 0 || last <= first + 1 || last == text.Length - 1) return false;
        key = new ModelKey(text[..first], text[(first + 1)..last], text[(last + 1)..]);
        return true;
    }
}
