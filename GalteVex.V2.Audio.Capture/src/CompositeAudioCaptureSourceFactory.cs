/*
 * Picks a capture backend by asking each wrapped factory, in list order, whether it supports the
 * requested kind. The first factory that does serves both device listing and source creation, so
 * earlier factories take precedence for every kind they claim.
 */
namespace GalteVex.V2.Audio.Capture;

/// <summary>Delegates to the first registered backend that supports the requested input kind.</summary>
public sealed class CompositeAudioCaptureSourceFactory : IAudioCaptureSourceFactory
{
    private readonly IReadOnlyList<IAudioCaptureSourceFactory> _factories;

    public CompositeAudioCaptureSourceFactory(IEnumerable<IAudioCaptureSourceFactory> factories)
    {
        // The list is copied once, so the probing order is fixed for this factory's lifetime.
        _factories = factories.ToList();
    }

    public bool IsAvailable(AudioInputKind kind)
    {
        return _factories.Any(f => f.IsAvailable(kind));
    }

    public IAudioCaptureSource Create(AudioInputKind kind)
    {
        return Create(kind, null);
    }

    public IReadOnlyList<AudioCaptureDevice> GetDevices(AudioInputKind kind)
    {
        foreach (var factory in _factories)
        {
            if (factory.IsAvailable(kind))
            {
                return factory.GetDevices(kind);
            }
        }

        // No backend supports the kind, so there are no devices to list; Create throws in the same
        // situation.
        return Array.Empty<AudioCaptureDevice>();
    }

    public IAudioCaptureSource Create(AudioInputKind kind, string? deviceId)
    {
        foreach (var factory in _factories)
        {
            if (factory.IsAvailable(kind))
            {
                return factory.Create(kind, deviceId);
            }
        }

        throw new PlatformNotSupportedException($"No registered audio capture backend supports '{kind}' on this platform. Use file input instead.");
    }
}
