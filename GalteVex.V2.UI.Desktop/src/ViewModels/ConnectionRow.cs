using GalteVex.V2.Engine.Discovery;

namespace GalteVex.V2.UI.ViewModels;

/// <summary>
/// One AI server in the connection picker: a saved connection or one found on the network.
/// A server on another machine is a Pro feature; on the Free tier its row offers Upgrade instead of Connect.
/// </summary>
public sealed class ConnectionRow
{
    public ConnectionRow(ConnectionEntry entry, bool isSaved, bool isActive, bool isPaidTier, string? policyBadgeText = null)
    {
        Entry = entry;
        CanRemove = isSaved;
        IsActive = isActive;
        IsPaidTier = isPaidTier;
        PolicyBadgeText = policyBadgeText;
    }

    public ConnectionEntry Entry { get; }
    public bool IsPaidTier { get; }

    public string DisplayName => string.IsNullOrWhiteSpace(Entry.Name) ? Entry.Host : Entry.Name;
    public string KindBadgeText => Entry.Source == "mdns" ? "NETWORK" : Entry.Source == "local" ? "THIS DEVICE" : "MANUAL";
    public string? PolicyBadgeText { get; }
    public string BaseUrl => Entry.BaseUrl;
    public bool IsActive { get; }
    public bool IsConnected => IsActive;
    public bool CanRemove { get; }
    public bool IsPro => Entry.IsRemote;
    public bool CanConnect => !IsActive && (!IsPro || IsPaidTier);
    public bool IsUpgradeEligible => !IsActive && IsPro && !IsPaidTier;
}
