namespace GalteVex.V2.Assistant.Companion.AppUse;

/// <summary>
/// Calls an AppUse MCP tool on a specific target (e.g. <c>app.click</c>). <see cref="SseAppUseToolCaller"/>
/// is the production implementation over the AppUse SDK's MCP transport.
/// </summary>
public interface IAppUseToolCaller
{
    /// <summary>
    /// argumentsJson is a serialized JSON object; the result carries the error flag and the tool's
    /// output text.
    /// </summary>
    Task<AppUseToolResult> CallAsync(string tool, string argumentsJson, CancellationToken ct = default);
}
