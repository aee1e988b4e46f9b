using System.Resources;
using GalteVex.V2.Chat.ViewModels;
using GalteVex.V2.Chat.Views;
using GalteVex.V2.Features;
using Microsoft.Extensions.DependencyInjection;

namespace GalteVex.V2.Chat;

/// <summary>
/// The chat page as a feature module; registered by AddAIChat, so it exists only when chat is on.
/// </summary>
public sealed class ChatFeatureModule : IFeatureModule
{
    public string Id => "chat";
    public int Order => 900;
    public FeatureFreePolicy? FreePolicy => null;

    public ResourceManager Localization { get; } =
        new("GalteVex.V2.Chat.Resources.ChatStrings", typeof(ChatFeatureModule).Assembly);

    public IReadOnlyList<FeaturePageDescriptor> Pages { get; } =
    [
        new FeaturePageDescriptor("chat", "Chat", "Menu.Chat", "MessageTextOutline",
            Index: 1, HideFromMenu: false,
            ViewFactory: sp => new ChatPageView { DataContext = sp.GetRequiredService<ChatPageViewModel>() }),
    ];

    public IReadOnlyList<FeatureSettingsSection> SettingsSections { get; } = [];
}
