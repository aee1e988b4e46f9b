using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Rating;
using GalteVex.V2.Features;
using GalteVex.V2.Identity;
using Microsoft.Extensions.Configuration;
using System.Resources;

namespace GalteVex.V2.AppHost;

/// <summary>
/// Options for the shared "one Program.cs" host core — gmd and the other V2 consumer apps
/// differ only in these values. The card-UI tokens (Theme/O/Icons) are deliberately NOT here:
/// they arrive via assembly scanning + explicit registrations in each app, preserving the
/// compile-time contract that keeps each app on the intended Registration/Theming assembly.
/// </summary>
public sealed class V2AppCoreOptions
{
    /// <summary>Stable lowercase app identifier ("calc", "roll", …) — early-bound UI state keys.</summary>
    public required string AppId { get; init; }

    /// <summary>Window title and diagnostics name.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Subtitle prepended to the Home toast milestone.</summary>
    public string? HomePreamble { get; init; }

    /// <summary>App Server environment (dev/test vs prod) for the consumer client.</summary>
    public IConfiguration? Configuration { get; init; }

    /// <summary>This app's platform-store identity (platform.py's PLATFORM_STORES vocabulary),
    /// e.g. gmd "gmd-windows"/"gmd-macos"; generic ids like "chatterbox-windows" otherwise.</summary>
    public string? PlatformStoreId { get; init; }

    /// <summary>Late-bound catalog lookup for ISoftwareEventPublisher (TieringNudgeWiring).</summary>
    public Func<IStoreEntitlementCatalog>? StoreEntitlementCatalog { get; init; }

    /// <summary>Consumer-side rating copy/timing/sacrosanct wiring
    /// (rfc-consumer-rating-integration.md §6.1).</summary>
    public Action<AppRatingOptions>? ConfigureRating { get; init; }

    /// <summary>The app's toolkit-DOCUMENTED, capability-invariant free floor,
    /// contributed as the module's <see cref="IFeatureModule.FreePolicy"/> with NO
    /// <c>TierModifiers</c>. Feature modules whose free models live in toolkit config
    /// (Voice: the STT companion) pass this so the platform still derives the UI rows.
    /// Default null = the module contributes no policy (gmd's tiered profiles).</summary>
    public FeatureFreePolicy? DefaultFreePolicy { get; init; }

    /// <summary>Installs the shared toolkit pseudo-localization middleware (go-live-plan
    /// bullet 21: PseudoLocTools is test-facing, default off). Detection is dual-mode on
    /// <c>GALTEVEX_V2_PSEUDO_LOC=1</c> (env) or <c>galtevex-v2-pseudo-loc: 1</c> (.runtimeconfig) —
    /// v2.0.108: the env var alone never reached the installed MSIX (only a direct
    /// gmd.exe launch carried env vars), so bullet 21 now uses the same .runtimeconfig
    /// mechanism every other V2 global flag does. False = not even installed (zero cost
    /// when off).</summary>
    public bool AllowPseudoLoc { get; init; }

    /// <summary>Chatterbox identity + settings wiring (rfc-chatterbox-identity-portion.md):
    /// per-app OAuth client ids (null disables that provider's sign-in button), the
    /// per-app eager refresh-store factory (android binds BrokeredArs here), settings-
    /// section contributions (WithSettingsSection/WithSettingsSubsection), Home tile
    /// chrome + uninstall tooling, and the account-panel split (AccountShortCircuit).
    /// Null = the dormant default (magic-link only; signed-out account tile).</summary>
    public ConsumerIdentityOptions? Identity { get; init; }

    /// <summary>App-owned localization resources appended to the toolkit's.</summary>
    public ResourceManager[] LocalizationResourceManagers { get; init; } = Array.Empty<ResourceManager>();
}

/// <summary>All optional — every field defaults to gmd's shipped behavior, so an
/// app without this options object gets exactly the code gmd has always shipped.</summary>
public sealed class ConsumerIdentityOptions
{
    /// <summary>Microsoft Entra OAuth client id (loopback PKCE); null disables that button.</summary>
    public string? EntraClientId { get; init; }

    /// <summary>Google OAuth client id (loopback PKCE); null disables that button.</summary>
    public string? GoogleClientId { get; init; }

    /// <summary>Per-app OIDC redirect strategy (android binds the brokered Android-App
    /// redirect here); null = the toolkit default.</summary>
    public Func<IServiceProvider, IOidcRedirectStrategy>? RedirectStrategyFactory { get; init; }

    /// <summary>Per-app refresh-token store (android binds BrokeredArs — an EAGER mygaltevex
    /// broker resolve that must run inside the factory, platform.md §5.3); null = the
    /// toolkit's lazy default.</summary>
    public Func<IServiceProvider, IRefreshTokenStore>? RefreshTokenStoreFactory { get; init; }
}
