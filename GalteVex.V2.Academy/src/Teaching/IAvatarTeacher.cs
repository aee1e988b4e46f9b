/*
 * Declares the avatar narrator contract: an availability flag plus async calls to show a lesson,
 * present script lines, point at controls, celebrate and dismiss.
 */
using GalteVex.V2.Academy.Content;

namespace GalteVex.V2.Academy.Teaching;

/// <summary>
/// Avatar narrator for lessons.
/// </summary>
public interface IAvatarTeacher
{
    bool IsAvailable { get; }
    Task ShowAsync(string lessonTitle, CancellationToken ct = default);
    Task PresentLineAsync(AvatarScriptLine line, CancellationToken ct = default);
    Task PointAtAsync(string controlName, string? narration = null, CancellationToken ct = default);
    Task CelebrateAsync(string? say = null, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other calls, dismissal takes no cancellation token.
    /// </summary>
    Task DismissAsync();
}
