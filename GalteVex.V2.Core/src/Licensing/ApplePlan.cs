/*
 * Plain data holder for one Apple store plan: product id, display text, optional tier text and
 * billing period.
 */
namespace GalteVex.V2.Core.Licensing;

public sealed class ApplePlan
{
    public string ProductId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Tier { get; set; }
    public string Period { get; set; } = string.Empty;
}
