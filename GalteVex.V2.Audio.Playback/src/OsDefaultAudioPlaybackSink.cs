/*
 * Fallback playback that writes the whole stream to a temp file with a unique name and then hands
 * that path to the platform's default opener. PlayAsync returns as soon as the opener is launched,
 * not when the sound finishes. Stop deletes the last file written, and each new PlayAsync calls it
 * first.
 */
namespace GalteVex.V2.Audio.Playback;

using System.Collections.Generic;
using GalteVex.V2.VoiceGeneration.Core;
using System.Diagnostics;
using System.IO;

/// <summary>Last-resort playback — writes WAV bytes to a temp file and lets the OS media player take over.</summary>
public sealed class OsDefaultAudioPlaybackSink : IAudioPlaybackSink
{
    string? _lastTemp;

    public async Task PlayAsync(IAsyncEnumerable<byte[]> wavStream, CancellationToken ct = default)
    {
        Stop();
        var path = Path.Combine(Path.GetTempPath(),
                                $"galtevex-voice-{Guid.NewGuid():N}.wav");
        // The file is closed before launching so that the opener sees the complete data.
        await using (var fs = File.Create(path))
        {
            await foreach (var chunk in wavStream.WithCancellation(ct).ConfigureAwait(false))
                await fs.WriteAsync(chunk.AsMemory(), ct).ConfigureAwait(false);
        }
        _lastTemp = path;
        // Launch failures are swallowed, so the caller is not told whether anything played.
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", new[] { path });
            else
                Process.Start("xdg-open", new[] { path });
        }
        catch { /* best-effort fallback */ }
    }

    public void Stop()
    {
        // Only the most recent file is tracked.
        if (_lastTemp is null) return;
        try { if (File.Exists(_lastTemp)) File.Delete(_lastTemp); } catch { }
        _lastTemp = null;
    }
}
