namespace GalteVex.V2.UI.Desktop.FileAssociation;

/// <summary>The file types an app asks to open, with the ProgID prefix and the name Windows shows for it.</summary>
public sealed record FileAssociationRequest(IReadOnlyList<string> Extensions, string ProgIdPrefix, string AppDisplayName);
