namespace GalteVex.V2.Core.Ui;

/// <summary>What a page is entered with: an optional argument from the caller.</summary>
public sealed record NavigationContext(object? Parameter = null);
