/*
 * Event payload carrying the theme settings that were just loaded or applied.
 */
using System;

namespace GalteVex.V2.Theming
{
    public sealed class ThemeChangedEventArgs : EventArgs
    {
        public ThemeChangedEventArgs(ThemeSettings settings)
        {
            Settings = settings;
        }

        public ThemeSettings Settings { get; }
    }
}
