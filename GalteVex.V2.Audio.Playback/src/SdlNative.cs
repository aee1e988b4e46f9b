/*
 * Binds the libSDL2 audio functions used for playback and capture. TryLoad probes a list of
 * library names once and keeps the first handle that loads. The static constructor installs a
 * resolver that hands that handle to every import declared with the SDL2 name, so TryLoad has to
 * succeed before any import is called for the loaded handle to be used.
 */
namespace GalteVex.V2.Audio;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// P/Invoke subset of the libSDL2 audio API. The native library is loaded lazily.
/// </summary>
internal static class SdlNative
{
    /// <summary>
    /// Every DllImport uses this name, which is the one the resolver matches.
    /// </summary>
    const string Lib = "SDL2";

    // --- Loader ---

    static readonly string[] Candidates =
    {
        Lib,
        "libSDL2-2.0.so.0", "libSDL2-2.0.so", "libSDL2.so",
        "libSDL2-2.0.0.dylib", "libSDL2.dylib",
    };

    static readonly object s_loadGate = new();
    static nint  s_handle;
    /// <summary>
    /// Once set, this keeps even a failed result, so later calls return the cached answer and do
    /// not probe again.
    /// </summary>
    static bool  s_probed;
    static bool  s_available;

    static SdlNative()
    {
        // Returning zero for other names, or before a load, leaves resolution to the runtime's
        // default search.
        NativeLibrary.SetDllImportResolver(typeof(SdlNative).Assembly, (name, _, _) =>
            name == Lib && s_handle != nint.Zero ? s_handle : nint.Zero);
    }

    public static bool TryLoad()
    {
        lock (s_loadGate)
        {
            if (s_probed) return s_available;
            s_probed = true;
            foreach (var c in Candidates)
            {
                if (NativeLibrary.TryLoad(c, out var h))
                {
                    s_handle    = h;
                    s_available = true;
                    break;
                }
            }
            return s_available;
        }
    }

    /// <summary>
    /// Any exception, such as one thrown when the library cannot be loaded, gives an empty string.
    /// </summary>
    public static string LastError()
    {
        try { return Marshal.PtrToStringUTF8(SDL_GetError()) ?? ""; }
        catch { return ""; }
    }

    // --- Constants ---

    public const int SDL_TRUE = 1;
    public const uint SDL_INIT_AUDIO = 0x00000010;
    public const ushort AUDIO_S16LSB = 0x8010;

    /// <summary>
    /// Sequential layout has to match the field order and sizes of the native SDL_AudioSpec, since
    /// the struct is passed by reference to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_AudioSpec
    {
        public int    freq;
        public ushort format;
        public byte   channels;
        public byte   silence;
        public ushort samples;
        public ushort padding;
        public uint   size;
        /// <summary>
        /// The callback and userdata are raw pointers; leaving them zero suits the queue-based
        /// calls below.
        /// </summary>
        public nint   callback;
        public nint   userdata;
    }

    // --- Audio ---

    [DllImport(Lib, EntryPoint = "SDL_InitSubSystem", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_InitSubSystem(uint flags);

    /// <summary>
    /// SDL returns the device id, and that id is the handle every queue, pause and close call below
    /// expects.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_OpenAudioDevice", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_OpenAudioDevice(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string device,
        int iscapture,
        ref SDL_AudioSpec desired,
        out SDL_AudioSpec obtained,
        int allowed_changes);

    /// <summary>
    /// The bytes are copied into SDL's queue for the given device.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_QueueAudio", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_QueueAudio(uint dev, byte[] data, uint len);

    /// <summary>
    /// Returns the number of bytes still waiting in the queue, which lets callers measure how much
    /// has drained.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GetQueuedAudioSize", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_GetQueuedAudioSize(uint dev);

    /// <summary>
    /// Capture devices only: moves up to len captured bytes into data and returns how many.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_DequeueAudio", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint SDL_DequeueAudio(uint dev, byte[] data, uint len);

    [DllImport(Lib, EntryPoint = "SDL_GetNumAudioDevices", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SDL_GetNumAudioDevices(int iscapture);

    /// <summary>
    /// A UTF-8 string owned by SDL, or zero.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GetAudioDeviceName", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint SDL_GetAudioDeviceName(int index, int iscapture);

    [DllImport(Lib, EntryPoint = "SDL_ClearQueuedAudio", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_ClearQueuedAudio(uint dev);

    /// <summary>
    /// A nonzero pause_on pauses the device; zero resumes it.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_PauseAudioDevice", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_PauseAudioDevice(uint dev, int pause_on);

    [DllImport(Lib, EntryPoint = "SDL_CloseAudioDevice", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SDL_CloseAudioDevice(uint dev);

    /// <summary>
    /// Returns a pointer to SDL's own message text, and LastError turns it into a string.
    /// </summary>
    [DllImport(Lib, EntryPoint = "SDL_GetError", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint SDL_GetError();
}
