/*
 * Stands in for the avatar when no real one is registered. IsAvailable reports false, and each
 * method returns an already completed task, ignoring its arguments and cancellation token.
 */
using GalteVex.V2.Academy.Content;

namespace GalteVex.V2.Academy.Teaching;

/// <summary>Default teacher: avatar is unavailable and every call completes immediately.</summary>
public sealed class NullAvatarTeacher : IAvatarTeacher
{
    public bool IsAvailable => false;

    public Task ShowAsync(string lessonTitle, CancellationToken ct = default) => Task.CompletedTask;

    public Task PresentLineAsync(AvatarScriptLine line, CancellationToken ct = default) => Task.CompletedTask;

    public Task PointAtAsync(string controlName, string? narration = null, CancellationToken ct = default) => Task.CompletedTask;

    public Task CelebrateAsync(string? say = null, CancellationToken ct = default) => Task.CompletedTask;

    public Task DismissAsync() => Task.CompletedTask;
}
