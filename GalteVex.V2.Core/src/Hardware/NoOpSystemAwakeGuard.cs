using System;

namespace GalteVex.V2.Core.Hardware;

/// <summary>
/// <see cref="ISystemAwakeGuard"/> that does nothing: <see cref="PreventSleep"/>
/// returns null.
/// </summary>
public sealed class NoOpSystemAwakeGuard : ISystemAwakeGuard
{
    /// <summary>
    /// Callers must accept a null handle, for example by disposing with a null-conditional call.
    /// </summary>
    public IDisposable PreventSleep(string reason) => null;
}
