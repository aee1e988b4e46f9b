namespace CalriLio.Abstractions.Hub;

/// <summary>Detail mode for <see cref="CalriLio.Abstractions.Hub.IHubHistorySink"/> recording.</summary>
public enum DetailMode
{
    /// <summary>Record full details.</summary>
    Full,
    /// <summary>Record truncated details.</summary>
    Truncated,
    /// <summary>Do not record details.</summary>
    None
}
