/*
 * A tool's text output, flagged as an error or not.
 */
namespace GalteVex.V2.Assistant.Companion.AppUse;

public sealed record AppUseToolResult(bool IsError, string Text);
