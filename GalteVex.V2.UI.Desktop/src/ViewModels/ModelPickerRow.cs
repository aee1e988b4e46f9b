using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.UI.ViewModels;

/// <summary>One model in the model picker. A locked model needs a paid tier on this app.</summary>
public sealed record ModelPickerRow(
    ModelKey ModelKey,
    string DisplayName,
    string? Description,
    long SizeBytes,
    bool IsInstalled,
    bool IsActive,
    bool IsLocked,
    int? Rating,
    int? RecommendedRank,
    int? PopularRank)
{
    public string Key => ModelKey.ToString();
    public string SizeDisplay => SizeBytes > 0 ? ModelsManagementViewModel.FormatBytes(SizeBytes) : string.Empty;
    public bool IsRecommended => RecommendedRank is not null;
    public bool IsPopular => PopularRank is not null;
}
