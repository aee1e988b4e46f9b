namespace GalteVex.V2.Core.Storage;

/// <summary>
/// Outcome of a storage relocation.
/// </summary>
/// <param name="Success">True when the relocation succeeded.</param>
/// <param name="RestartRequired">True when a restart is needed to switch to the new location.</param>
/// <param name="NewRoot">Full path of the new storage folder; empty on failure.</param>
/// <param name="ErrorKey">
/// Error key when <c>Success == false</c>; null on success.
/// </param>
/// <param name="ErrorArg">Optional detail for the error message.</param>
public sealed record RelocationResult(
    bool    Success,
    bool    RestartRequired,
    string  NewRoot,
    string? ErrorKey,
    string? ErrorArg)
{
    /// <summary>Factory for a successful migration.</summary>
    public static RelocationResult Ok(string newRoot)
        => new(Success: true, RestartRequired: true, NewRoot: newRoot, ErrorKey: null, ErrorArg: null);

    /// <summary>Factory for a failed or cancelled migration.</summary>
    public static RelocationResult Failed(string errorKey, string? arg = null)
        => new(Success: false, RestartRequired: false, NewRoot: "", ErrorKey: errorKey, ErrorArg: arg);
}
