namespace GalteVex.V2.Licensing.Lease;

/// <summary>Lease settings, bound from "Licensing:Lease". The licence server address is in
/// <see cref="GalteVex.V2.Core.Licensing.CustomKeyOptions"/>.</summary>
public sealed class LeaseOptions
{
}
