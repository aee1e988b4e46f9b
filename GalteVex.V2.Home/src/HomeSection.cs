namespace GalteVex.V2.Home.ViewModels;

/// <summary>A titled group of tiles on the Home page (one catalog group).</summary>
public sealed record HomeSection(string Title, string Subtitle, IReadOnlyList<HomeFeatureTile> Tiles);
