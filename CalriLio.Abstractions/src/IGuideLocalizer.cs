namespace CalriLio.Abstractions;

/// <summary>Resolves a guide string key to display text; best-effort, falls back to the key.</summary>
public interface IGuideLocalizer
{
    /// <summary>
    /// Unresolved keys come back unchanged, so guide text still shows something.
    /// </summary>
    string T(string key);
}
