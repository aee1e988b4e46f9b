namespace CalriLio.Abstractions;

/// <summary>Optional consumer-side user-action observation; the programmatic InputChanged is NOT fed here.</summary>
public interface IAppUseObserver
{
    /// <summary>Records a user action event.</summary>
    void RecordUserAction(string action, string? elementKey = null, string? value = null,
        IReadOnlyDictionary<string, object?>? extra = null);
}
