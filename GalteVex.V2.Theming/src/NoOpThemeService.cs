/*
 * Keeps the current theme in memory and saves it to the settings store under one key.
 * InitializeAsync loads the stored value or defaults, ApplyAsync keeps a copy and saves it, and
 * ResetAsync applies defaults; each raises ThemeChanged with a further clone so that handlers
 * never hold the instance the service keeps.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.Theming
{
    public sealed class NoOpThemeService : IThemeService
    {
        public const string SettingsKey = "theme.v1";

        private readonly IAppSettingsStore _store;
        private ThemeSettings _current = new ThemeSettings();

        public NoOpThemeService(IAppSettingsStore store)
        {
            _store = store;
        }

        public ThemeSettings Current => _current.Clone();

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        public Task InitializeAsync(CancellationToken ct = default)
        {
            // If nothing is stored under the key, the null result falls back to default settings.
            _current = _store.Get<ThemeSettings>(SettingsKey, null) ?? new ThemeSettings();
            ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(_current.Clone()));
            return Task.CompletedTask;
        }

        public async Task ApplyAsync(ThemeSettings settings, CancellationToken ct = default)
        {
            // The field is set before the save is awaited, so Current returns the new settings
            // even if saving fails or is cancelled, but the event fires only after a successful
            // save.
            _current = settings.Clone();
            await _store.SetAsync(SettingsKey, _current, ct).ConfigureAwait(false);
            ThemeChanged?.Invoke(this, new ThemeChangedEventArgs(_current.Clone()));
        }

        public Task ResetAsync(CancellationToken ct = default)
            => ApplyAsync(new ThemeSettings(), ct);
    }
}
