namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>Whether the app is registered for the requested types, and whether it is their default.</summary>
public sealed record FileAssociationState(bool IsRegistered, bool IsDefault);
