namespace GalteVex.V2.Core.Operations;

/// <summary>The control a parameter needs; Choice takes its values from the descriptor's Options.</summary>
public enum AppOperationParameterKind
{
    Text,
    Number,
    Toggle,
    Choice,
}
