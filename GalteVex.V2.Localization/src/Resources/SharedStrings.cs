using System.Globalization;
using System.Reflection;
using System.Resources;
using GalteVex.V2.Localization;

namespace GalteVex.V2.Localization.Resources;

/// <summary>
/// Strongly-typed accessor for the SHARED string resources (Common.*, Lang.*,
/// MT.*, Settings.Language.* etc.).
///
/// All public getters return the localized string for <see cref="Culture"/>;
/// when Culture is null, ResourceManager falls back to the current thread's
/// CurrentUICulture. A missing key returns the key itself.
/// </summary>
public static class SharedStrings
{
    /// <summary>
    /// The base name must match the embedded resource's manifest name, or every lookup returns the
    /// key.
    /// </summary>
    private static readonly ResourceManager s_resourceManager =
        new("GalteVex.V2.Localization.Resources.SharedStrings", typeof(SharedStrings).Assembly);

    public static ResourceManager ResourceManager => s_resourceManager;

    /// <summary>Override the culture used by the getters. Defaults to the current thread's CurrentUICulture.</summary>
    public static CultureInfo? Culture { get; set; }

    // ------------------------------------------------------------------
    // Common.* — buttons, labels, status
    // ------------------------------------------------------------------

    private static string Lookup(string key) => s_resourceManager.GetString(key, Culture) ?? key;

    /// <summary>
    /// Each getter looks the string up on every read, so values follow the culture in effect at
    /// that moment.
    /// </summary>
    public static string Common_Save => Lookup("Common.Save");
    public static string Common_Cancel => Lookup("Common.Cancel");
    public static string Common_Retry => Lookup("Common.Retry");
    public static string Common_Refresh => Lookup("Common.Refresh");
    public static string Common_Loading => Lookup("Common.Loading");
    public static string Common_SignIn => Lookup("Common.SignIn");
    public static string Common_SignOut => Lookup("Common.SignOut");
    public static string Common_Add => Lookup("Common.Add");
    public static string Common_Remove => Lookup("Common.Remove");
    public static string Common_Apply => Lookup("Common.Apply");
    public static string Common_Close => Lookup("Common.Close");
    public static string Common_Yes => Lookup("Common.Yes");
    public static string Common_No => Lookup("Common.No");
    public static string Common_Confirm => Lookup("Common.Confirm");
    public static string Common_Edit => Lookup("Common.Edit");
    public static string Common_Delete => Lookup("Common.Delete");
    public static string Common_Copy => Lookup("Common.Copy");
    public static string Common_Search => Lookup("Common.Search");
    public static string Common_Done => Lookup("Common.Done");

    // ------------------------------------------------------------------
    // Lang.* — translated names of the languages themselves
    // ------------------------------------------------------------------

    public static string Lang_en => Lookup("Lang.en");
    public static string Lang_fr => Lookup("Lang.fr");
    public static string Lang_es => Lookup("Lang.es");
    public static string Lang_ja => Lookup("Lang.ja");
    public static string Lang_zh_Hans => Lookup("Lang.zh-Hans");
    public static string Lang_qps_ploc => Lookup("Lang.qps-ploc");

    // ------------------------------------------------------------------
    // MT.* — machine-translated disclaimer
    // ------------------------------------------------------------------

    public static string MT_Disclaimer => Lookup("MT.Disclaimer");
    public static string MT_IconTooltip => Lookup("MT.IconTooltip");

    // ------------------------------------------------------------------
    // Settings.Language.* — Settings → Language panel
    // ------------------------------------------------------------------

    public static string Settings_Language_Title => Lookup("Settings.Language.Title");
    public static string Settings_Language_Description => Lookup("Settings.Language.Description");
    public static string Settings_Language_Picker => Lookup("Settings.Language.Picker");
    public static string Settings_Language_RestartHint => Lookup("Settings.Language.RestartHint");
}
