namespace GalteVex.V2.Engine.Python;

/// <summary>
/// Thrown when a bundled Python script exits non-zero. Carries the exit code and the captured standard-error
/// lines, so callers can surface a diagnosable message instead of a bare failure.
/// </summary>
public sealed class PythonScriptException : Exception
{
    /// <summary>
    /// The message is passed to the base class unchanged. The exit-code description is kept
    /// separate and is never appended to it.
    /// </summary>
    public PythonScriptException(string message, int exitCode, IReadOnlyList<string> stderrLines) : base(message)
    {
        ExitCode = exitCode;
        // The list reference is stored as given, with no copy and no null check. Later changes to
        // the caller's list show through, and null is kept as null.
        StderrLines = stderrLines;
    }

    /// <summary>
    /// Windows crash codes start with 0xC, which is above int.MaxValue, so they arrive here as
    /// negative values. For example, 0xC0000005 reads as -1073741819. That is why DescribeExitCode
    /// matches them through unchecked casts.
    /// </summary>
    public int ExitCode { get; }

    /// <summary>
    /// This may be empty when the script wrote nothing to standard error.
    /// </summary>
    public IReadOnlyList<string> StderrLines { get; }

    /// <summary>
    /// A human-readable description of <see cref="ExitCode"/>, including common Windows native-crash codes
    /// (e.g. <c>0xC0000005</c> access violation) and <c>128+signal</c> codes a child process dies with.
    /// </summary>
    public string ExitCodeDescription => DescribeExitCode(ExitCode);

    /// <summary>Maps a Python process exit code to a readable description.</summary>
    public static string DescribeExitCode(int exitCode) => exitCode switch
    {
        0 => "success",
        1 => "a Python error — see the traceback in the script output",
        unchecked((int)0xC0000005) =>
            "0xC0000005 ACCESS_VIOLATION — a native library (often torch / onnxruntime) crashed. " +
            "Common causes: a corrupt or partial model download, running out of RAM/VRAM while loading, or a " +
            "CPU/GPU build mismatch",
        unchecked((int)0xC000001D) => "0xC000001D ILLEGAL_INSTRUCTION — the CPU lacks an instruction set the " +
                                      "native build needs (e.g. AVX/AVX2)",
        unchecked((int)0xC00000FD) => "0xC00000FD STACK_OVERFLOW in a native library",
        unchecked((int)0xC0000409) => "0xC0000409 STACK_BUFFER_OVERRUN — a fail-fast inside a native library",
        unchecked((int)0xC0000374) => "0xC0000374 HEAP_CORRUPTION in a native library",
        137 => "137 — the process was killed, usually by the OS out-of-memory killer (the model likely needs " +
               "more RAM/VRAM)",
        139 => "139 — SIGSEGV segmentation fault in a native library",
        132 => "132 — SIGILL illegal instruction (the CPU is missing AVX/AVX2)",
        134 => "134 — SIGABRT, an abort from a native library",
        _ => $"exit code {exitCode}",
    };
}
