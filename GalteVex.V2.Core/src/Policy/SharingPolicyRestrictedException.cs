using System;

namespace GalteVex.V2.Core.Policy;

/// <summary>
/// Denial signal when a sharing policy blocks an action.
/// </summary>
public sealed class SharingPolicyRestrictedException : Exception
{
    /// <summary>
    /// The message is passed unchanged to the base exception and is all the caller sees about why
    /// the action was refused.
    /// </summary>
    public SharingPolicyRestrictedException(string message)
        : base(message)
    {
    }
}
