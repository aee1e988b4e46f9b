namespace GalteVex.V2.Capabilities;

/// <summary>The kind of value one capability parameter takes.</summary>
public enum CapabilityParameterKind : int
{
    Text = 0,
    Number = 1,
    Bool = 2,
    Choice = 3,
    File = 4,
}
