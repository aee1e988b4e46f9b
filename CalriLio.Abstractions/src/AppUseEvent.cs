namespace CalriLio.Abstractions;

/// <summary>One structured app event; <see cref="Sequence"/> starts at 1 and only grows.</summary>
public sealed record AppUseEvent(int Sequence, string Name, IReadOnlyDictionary<string, object?>? Payload);
