/*
 * Holds theme choices with defaults and a UI scale clamped to 0.5–2.5. Equality compares the hex
 * case-insensitively and uses the clamped scale, so instances with raw scales 3.0 and 2.5 are
 * equal.
 */
using System;

namespace GalteVex.V2.Theming
{
    public sealed class ThemeSettings
    {
        public BaseTheme BaseTheme { get; set; } = BaseTheme.System;

        public AccentPreset AccentPreset { get; set; } = AccentPreset.Blue;

        public string CustomAccentHex { get; set; } = null;

        public BackgroundStyle BackgroundStyle { get; set; } = BackgroundStyle.GradientSoft;

        public double UiScale { get; set; } = 1.0;

        public const double MinUiScale = 0.5;
        public const double MaxUiScale = 2.5;
        public const double UiScaleStep = 0.1;

        public static double ClampUiScale(double value)
        {
            // NaN fails every comparison below, so it is caught first and mapped to 1.0.
            if (double.IsNaN(value)) return 1.0;
            if (value < MinUiScale) return MinUiScale;
            if (value > MaxUiScale) return MaxUiScale;
            return value;
        }

        public double EffectiveUiScale => ClampUiScale(UiScale);

        /// <summary>
        /// Copies every property; all are value types or strings, so the copy shares no mutable
        /// state with the original.
        /// </summary>
        public ThemeSettings Clone()
            => new ThemeSettings
            {
                BaseTheme = BaseTheme,
                AccentPreset = AccentPreset,
                CustomAccentHex = CustomAccentHex,
                BackgroundStyle = BackgroundStyle,
                UiScale = UiScale
            };

        public override bool Equals(object obj)
            => obj is ThemeSettings o
               && BaseTheme == o.BaseTheme
               && AccentPreset == o.AccentPreset
               && string.Equals(CustomAccentHex, o.CustomAccentHex, StringComparison.OrdinalIgnoreCase)
               && BackgroundStyle == o.BackgroundStyle
               && EffectiveUiScale.Equals(o.EffectiveUiScale);

        /// <summary>
        /// Upper-casing the hex and hashing the clamped scale keep hashes consistent with Equals.
        /// </summary>
        public override int GetHashCode()
            => HashCode.Combine(
                BaseTheme,
                AccentPreset,
                CustomAccentHex?.ToUpperInvariant(),
                BackgroundStyle,
                EffectiveUiScale);
    }
}
