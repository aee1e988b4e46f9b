namespace GalteVex.V2.Licensing.Lease;

/// <summary>The advisory offline verdict projected from the cached lease, with its reason.</summary>
public readonly record struct LeaseEvaluation(LeaseVerdict Verdict, string Reason);
