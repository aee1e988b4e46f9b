namespace GalteVex.V2.Engine.Python;

/// <summary>
/// Launches Python scripts with a consumer-controlled working directory and
/// environment, streaming every stdout line back to the caller as it arrives.
/// This is how HuggingFace backends run HF's <c>serve.py</c> (or any equivalent
/// HTTP-wrapping Python server) without GalteVex.V2.Engine taking on any knowledge of
/// what the script actually does.
/// </summary>
public interface IPythonScriptRunner
{
    /// <summary>
    /// Run the given script inside the env managed by the supplied
    /// <see cref="IPythonEnvironmentManager"/>. The runner asks the manager
    /// to ensure the named env is ready, builds a <see cref="PythonScriptInvocation"/>,
    /// and streams every stdout/stderr line back. The caller is responsible
    /// for parsing the stdout lines for whatever handoff signal the wrapper
    /// script emits (typically a JSON "ready" object).
    /// </summary>
    IAsyncEnumerable<PythonOutputLine> RunStreamingAsync(
        PythonScriptInvocation invocation,
        CancellationToken ct = default);
}
