namespace GalteVex.V2.Capabilities;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Optionally renders a capability's <see cref="CapabilityChunk"/> answer in
/// attended mode, so a person can watch it appear.
/// </summary>
public interface IAttendedCapabilityPresenter
{
    /// <summary>Capability id this presenter renders.</summary>
    string CapabilityId { get; }
    /// <summary>True when the presenter is ready to draw right now.</summary>
    bool CanPresentNow();
    /// <summary>
    /// Produces the same chunk stream as the capability's answer, paced for someone watching. The
    /// token cancels the presentation.
    /// </summary>
    IAsyncEnumerable<CapabilityChunk> PresentAsync(CapabilityRequest request, CancellationToken ct = default);

    /// <summary>
    /// Whether this presenter can render THIS particular request — a narrower
    /// question than <see cref="CanPresentNow"/>. Defaults to true.
    /// </summary>
    bool CanHandle(CapabilityRequest request) => true;
}

/// <summary><see cref="CapabilityRequest"/> conveniences for attended rendering,
/// read from <see cref="CapabilityRequest.Arguments"/>.</summary>
public static class CapabilityRequestAttendedExtensions
{
    /// <summary>The default interval between keys, in milliseconds.</summary>
    public const int DefaultSpeedMs = 400;

    /// <summary>Upper clamp on the per-request interval, in milliseconds.</summary>
    public const int MaxSpeedMs = 2000;

    /// <summary>True when the <c>"mode"</c> argument requests attended rendering
    /// (case-insensitive).</summary>
    public static bool IsAttended(this CapabilityRequest request) =>
        string.Equals(request.Arg("mode"), "attended", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>The per-key interval: a parsable <c>attendedSpeedMs</c> clamped to
    /// 0..<see cref="MaxSpeedMs"/>, otherwise <see cref="DefaultSpeedMs"/>.</summary>
    public static TimeSpan AttendedSpeed(this CapabilityRequest request)
    {
        // An absent or non-integer attendedSpeedMs falls back to 400 ms.
        var speedMs = DefaultSpeedMs;
        if (int.TryParse(request.Arg("attendedSpeedMs"), out var requested))
            speedMs = System.Math.Clamp(requested, 0, MaxSpeedMs);
        return TimeSpan.FromMilliseconds(speedMs);
    }
}
