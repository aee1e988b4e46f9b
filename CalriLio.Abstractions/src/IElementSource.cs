namespace CalriLio.Abstractions;

/// <summary>A keyed element source.</summary>
public interface IElementSource
{
    /// <summary>The stable keys this source registered.</summary>
    IReadOnlyCollection<string> RegisteredKeys { get; }
}
