namespace GalteVex.V2.Core.Licensing;

/// <summary>
/// Decides which languages may be used on the Free tier.
/// </summary>
public interface IFreeLanguagePolicy
{
    bool IsFree(string languageCode);

    IReadOnlyCollection<string> FreeLanguages { get; }
}
