using System.Collections.Generic;

namespace CalriLio.Abstractions;

/// <summary>Default no-op observer used when persistence isn't wired up.</summary>
public sealed class NullAppUseObserver : IAppUseObserver
{
    /// <summary>
    /// Shared singleton; it holds no state, so one instance serves all callers.
    /// </summary>
    public static readonly NullAppUseObserver Instance = new();
    /// <summary>
    /// Discards all arguments, including null ones, without checking them.
    /// </summary>
    public void RecordUserAction(string action, string? elementKey = null, string? value = null,
        IReadOnlyDictionary<string, object?>? extra = null) { }
}
