/*
 * Binds the SDL2 audio functions used for queue-based playback and finds the SDL2 library at run
 * time. TryLoad tries a list of file names once, under a lock, and keeps the first handle that
 * loads. The resolver registered in the static constructor then hands that handle to every
 * DllImport naming "SDL2". Callers should therefore run TryLoad before any extern call.
 */
using System.Runtime.InteropServices;

namespace GalteVex.V2.WebRtc.Audio;

internal static class SdlNative
{
    private const string Lib = "SDL2";
    /// <summary>
    /// TryLoad tries these in order and stops at the first one that loads, so the bare name is
    /// tried before the platform-specific file names.
    /// </summary>
    private static readonly string[] Candidates =
        [Lib, "libSDL2-2.0.so.0", "libSDL2-2.0.so", "libSDL2.so", "libSDL2-2.0.0.dylib", "libSDL2.dylib"];

    static SdlNative()
    {
        // Map the bare name "SDL2" to whichever candidate actually loaded.
        NativeLibrary.SetDllImportResolver(
            typeof(SdlNative).Assembly,
            (name, _, _) => name == Lib && _handle != IntPtr.Zero ? _handle : IntPtr.Zero);
    }

    private static readonly object LoadGate = new();
    private static IntPtr _handle;
    private static bool _probed;
    private static bool _available;

    /// <summary>
    /// Loads SDL2 on demand. Call this before using the audio API so a
    /// missing library fails with a clear, catchable message.
    /// </summary>
    internal static bool TryLoad()
    {
        lock (LoadGate)
        {
            // The probe runs only once, so a failed first attempt is cached and later calls return
            // false without retrying.
            if (_probed)
            {
                return _available;
            }

            _probed = true;
            foreach (var candidate in Candidates)
            {
                if (NativeLibrary.TryLoad(candidate, out var h))
                {
                    _handle = h;
                    _available = true;
                    break;
                }
            }

            return _available;
        }
    }

    internal const uint InitAudio = 0x00000010;
    internal const ushort Signed16LittleEndian = 0x8010; // AUDIO_S16LSB

    /// <summary>
    /// Passed by ref and out to SDL_OpenAudioDevice, so the field order and sizes, Padding
    /// included, must match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AudioSpec
    {
        internal int Frequency;
        internal ushort Format;
        internal byte Channels;
        internal byte Silence;
        internal ushort Samples;
        internal ushort Padding;
        internal uint Size;
        internal IntPtr Callback;
        internal IntPtr UserData;
    }

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SDL_InitSubSystem(uint flags);

    /// <summary>
    /// Returns 0 when no device could be opened; a nonzero value is the id taken by the queue,
    /// pause and close calls.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint SDL_OpenAudioDevice(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string device,
        int iscapture,
        ref AudioSpec desired,
        out AudioSpec obtained,
        int allowedChanges);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int SDL_QueueAudio(uint device, byte[] data, uint length);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SDL_ClearQueuedAudio(uint device);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SDL_PauseAudioDevice(uint device, int pause);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void SDL_CloseAudioDevice(uint device);
}
