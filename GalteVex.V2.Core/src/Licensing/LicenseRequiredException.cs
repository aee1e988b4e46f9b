/*
 * Exception whose message comes with the ModelKey of the model that needs a license.
 */
using System;
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Licensing;

public sealed class LicenseRequiredException : Exception
{
    public LicenseRequiredException(ModelKey key, string message) : base(message)
    {
        Key = key;
    }

    public ModelKey Key { get; }
}
