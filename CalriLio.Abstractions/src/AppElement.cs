namespace CalriLio.Abstractions;

/// <summary>
/// One operable element of a screen. <see cref="Allowed"/> lists the events the element is expected
/// to raise and <see cref="Options"/> states the values it accepts; <see cref="Ops"/> names the
/// app.* tools meant for it (e.g. "set_value", "invoke").
/// </summary>
public sealed record AppElement(
    string Id,
    string Screen,
    string Kind,
    string Description,
    IReadOnlyList<string> Allowed,
    string? Options,
    IReadOnlyList<string> Ops,
    bool Sensitive)
{
    /// <summary>The stable element key (the registry key).</summary>
    public string Key => Id;

    /// <summary>The expectation events (the <see cref="Allowed"/> list).</summary>
    public IReadOnlyList<string>? Events { get => Allowed; init => Allowed = value ?? Array.Empty<string>(); }

    /// <summary>The accepted-value rule (the <see cref="Options"/> text).</summary>
    public string? Validation { get => Options; init => Options = value; }
}
