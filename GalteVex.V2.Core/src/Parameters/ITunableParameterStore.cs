namespace GalteVex.V2.Core.Parameters;

/// <summary>
/// Saved values of tunable parameters, kept apart per scope.
/// </summary>
public interface ITunableParameterStore
{
    /// <summary>The saved value, or the parameter's default: a double, a bool or a string by kind.</summary>
    object GetValue(string scope, TunableParameter p);

    Task SetValueAsync(string scope, TunableParameter p, object value, CancellationToken ct = default);

    /// <summary>Drops the saved value, so the default applies again.</summary>
    Task ResetAsync(string scope, TunableParameter p, CancellationToken ct = default);

    /// <summary>Every parameter of the schema with its current value, by key.</summary>
    IReadOnlyDictionary<string, object> Resolve(string scope, IReadOnlyList<TunableParameter> schema);
}
