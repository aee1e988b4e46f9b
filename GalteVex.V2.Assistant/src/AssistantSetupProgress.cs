namespace GalteVex.V2.Assistant;

/// <summary>What a <see cref="IAssistantManagement.RunSetupAsync"/> step shows the user while
/// the local runtime + model are being fetched.</summary>
/// <param name="Fraction">0..1 progress for the current step.</param>
/// <param name="Message">A short human-readable status, e.g. "Downloading model (2.9 GB)…".</param>
public sealed record AssistantSetupProgress(double Fraction, string Message);
