namespace GalteVex.V2.Assistant.Companion.AppUse;

/// <summary>Where <c>app.locate</c> found a control, in the target window's coordinates.</summary>
public sealed record AppUseElementRect(double X, double Y, double Width, double Height);
