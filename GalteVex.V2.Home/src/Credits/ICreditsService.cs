namespace GalteVex.V2.Home.Credits;

/// <summary>The credits shown on the Home page's About / credits page.</summary>
public interface ICreditsService
{
}
