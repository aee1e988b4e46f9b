namespace GalteVex.V2.Core.Storage
{
    /// <summary>
    /// Result of verifying that a root-to-root file move can proceed:
    /// the required bytes and the free bytes, or an error key with an optional argument.
    /// </summary>
    public sealed record RelocationPreflight(
        bool Ok,
        string? ErrorKey,
        string? ErrorArg,
        long RequiredBytes,
        long FreeBytes)
    {
        /// <summary>
        /// Pairs Ok = true with null ErrorKey and ErrorArg.
        /// </summary>
        public static RelocationPreflight Success(long required, long free)
            => new(true, null, null, required, free);

        /// <summary>
        /// Byte counts default to zero for callers that have no sizes to report.
        /// </summary>
        public static RelocationPreflight Fail(string errorKey, string? arg = null, long required = 0, long free = 0)
            => new(false, errorKey, arg, required, free);
    }
}
