/*
 * Contract for a service that loads, replaces and resets the current theme settings and raises an
 * event after each change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.Theming
{
    public interface IThemeService
    {
        ThemeSettings Current { get; }

        Task InitializeAsync(CancellationToken ct = default);

        Task ApplyAsync(ThemeSettings settings, CancellationToken ct = default);

        Task ResetAsync(CancellationToken ct = default);

        event EventHandler<ThemeChangedEventArgs> ThemeChanged;
    }
}
