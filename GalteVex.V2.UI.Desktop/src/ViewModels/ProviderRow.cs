namespace GalteVex.V2.UI.ViewModels;

/// <summary>One cloud provider in the Settings providers list.</summary>
public sealed record ProviderRow(string Id, string DisplayName, string StatusText);
