namespace GalteVex.V2.Capabilities;

/// <summary>A capability answered with an error chunk; <see cref="Code"/> is its machine code.</summary>
public sealed class CapabilityException : Exception
{
    public CapabilityException(string code, string? message = null)
        : base(string.IsNullOrEmpty(message) ? code : $"{code}: {message}")
    {
        Code = code;
    }

    public string Code { get; }
}
