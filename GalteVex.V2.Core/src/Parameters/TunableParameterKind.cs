namespace GalteVex.V2.Core.Parameters;

/// <summary>The control of a <see cref="TunableParameter"/>: a slider, a switch or a fixed set of choices.</summary>
public enum TunableParameterKind
{
    Number,
    Toggle,
    Choice,
}
