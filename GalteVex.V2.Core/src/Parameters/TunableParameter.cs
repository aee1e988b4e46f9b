using System;
using System.Collections.Generic;

namespace GalteVex.V2.Core.Parameters
{
    /// <summary>
    /// A single tunable control. The shape describes the control
    /// (a slider, a switch, or a fixed set of choices).
    /// </summary>
    public sealed record TunableParameter
    {
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        public string Description { get; init; } = "";
        public TunableParameterKind Kind { get; init; }

        // Number range.
        public double Default { get; init; }
        public double Min { get; init; }
        public double Max { get; init; } = 1;
        /// <summary>
        /// The Number factory always overwrites this, so 0.1 only applies to records built with an
        /// object initializer.
        /// </summary>
        public double Step { get; init; } = 0.1;
        public string? Unit { get; init; }

        // Toggle default.
        public bool ToggleDefault { get; init; }

        // Choice set.
        public IReadOnlyList<string>? Choices { get; init; }
        /// <summary>
        /// This stays null only when the choice list is empty, and DefaultValue then falls back to
        /// an empty string.
        /// </summary>
        public string? ChoiceDefault { get; init; }

        public bool Advanced { get; init; } = true;

        /// <summary>True when the engine is known to honour this control.</summary>
        public bool Supported { get; init; }

        /// <summary>The default value for this parameter, as the dictionary form expects it.</summary>
        public object DefaultValue => Kind switch
        {
            TunableParameterKind.Toggle => ToggleDefault,
            TunableParameterKind.Choice => ChoiceDefault ?? (Choices != null && Choices.Count > 0 ? Choices[0] : ""),
            _ => Default
        };

        /// <summary>A slider parameter.</summary>
        public static TunableParameter Number(string key, string label, double def, double min, double max,
                                              double step = 0, string? unit = null, string description = "",
                                              bool advanced = true, bool supported = false) => new()
        {
            Key = key,
            Label = label,
            Description = description,
            Kind = TunableParameterKind.Number,
            Default = def,
            Min = min,
            Max = max,
            Step = step > 0 ? step : RoundStep((max - min) / 100.0),
            Unit = unit,
            Advanced = advanced,
            Supported = supported
        };

        /// <summary>An on/off switch.</summary>
        public static TunableParameter Toggle(string key, string label, bool def, string description = "",
                                              bool advanced = true) => new()
        {
            Key = key,
            Label = label,
            Description = description,
            Kind = TunableParameterKind.Toggle,
            ToggleDefault = def,
            Advanced = advanced
        };

        /// <summary>A fixed set of string choices.</summary>
        public static TunableParameter Choice(string key, string label, IReadOnlyList<string> choices,
                                              string? def = null, string description = "", bool advanced = true) => new()
        {
            Key = key,
            Label = label,
            Description = description,
            Kind = TunableParameterKind.Choice,
            Choices = choices,
            ChoiceDefault = def ?? (choices.Count > 0 ? choices[0] : null),
            Advanced = advanced
        };

        /// <summary>Picks a round step (1 / 2 / 5 × 10^n) for a range.</summary>
        private static double RoundStep(double s)
        {
            // A range with max <= min gives s <= 0, whose logarithm would be undefined, so a fixed
            // 0.01 step is used instead.
            if (s <= 0)
                return 0.01;
            // p is the power of ten at or below s, so r falls in [1, 10).
            double p = Math.Pow(10, Math.Floor(Math.Log10(s)));
            double r = s / p;
            // r snaps to 1, 2 or 5, and r >= 7.5 moves up to the next power of ten. For example, a
            // 0..255 range gives s = 2.55, p = 1 and a step of 2.
            return (r < 1.5 ? 1 : r < 3.5 ? 2 : r < 7.5 ? 5 : 10) * p;
        }
    }
}
