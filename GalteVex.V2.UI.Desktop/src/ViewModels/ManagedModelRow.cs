using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Models;

namespace GalteVex.V2.UI.ViewModels;

/// <summary>One installed model in the Settings models list. <see cref="Source"/> is set for rows of an
/// <see cref="IManagedModelSource"/> category, which removes its own models.</summary>
public sealed record ManagedModelRow(
    ModelKey ModelKey,
    string RuntimeType,
    string DisplayName,
    string SizeBytesDisplay,
    string LastUsed,
    bool Status,
    bool CanRemoveFromDisk,
    IManagedModelSource? Source = null)
{
    public string Key => ModelKey.ToString();
}
