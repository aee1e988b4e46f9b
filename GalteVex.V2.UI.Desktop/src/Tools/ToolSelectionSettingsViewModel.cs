/*
 * Mirrors IToolSelectionSettings into the Mode and TopN properties. A user edit to either property
 * runs Persist, which writes both values back through Set. A Changed event from the settings runs
 * Reflect, which copies the current values back into the properties.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteVex.V2.Core.Tools;

namespace GalteVex.V2.UI.Desktop.Tools
{
    /// <summary>
    /// "Tool selection" page. Binds <see cref="IToolSelectionSettings"/> to a
    /// persisted Off / Suggest / AutoLimit selector and the AutoLimit top-N.
    /// </summary>
    public partial class ToolSelectionSettingsViewModel : ObservableObject
    {
        private readonly IToolSelectionSettings _settings;
        /// <summary>
        /// True only while Reflect copies values in. Reflect sets Mode before TopN, so without this
        /// flag the Mode change would persist the new mode paired with the old TopN and feed it
        /// back into Set.
        /// </summary>
        private bool _loading;

        public ToolSelectionSettingsViewModel(IToolSelectionSettings settings)
        {
            _settings = settings;
            Reflect();
            _settings.Changed += (_, _) => Reflect();
        }

        public IReadOnlyList<string> Modes { get; } = new[] { "Off", "Suggest", "AutoLimit" };

        [ObservableProperty] private string _mode = "Suggest";
        [ObservableProperty] private int _topN = 8;

        /// <summary>Top-N only meaningful for AutoLimit.</summary>
        public bool IsAutoLimit => string.Equals(Mode, "AutoLimit",
            System.StringComparison.OrdinalIgnoreCase);

        partial void OnModeChanged(string value)
        {
            OnPropertyChanged(nameof(IsAutoLimit));
            Persist();
        }

        partial void OnTopNChanged(int value) => Persist();

        private void Persist()
        {
            if (_loading) return;
            _settings.Set(new ToolSelectionSettings(ToolSelectionSettings.ParseMode(Mode), TopN));
        }

        private void Reflect()
        {
            var current = _settings.Current;
            _loading = true;
            Mode = current.Mode.ToString();
            TopN = current.TopN;
            _loading = false;
        }
    }
}
