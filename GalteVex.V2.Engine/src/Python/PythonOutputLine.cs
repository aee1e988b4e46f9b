/*
 * Immutable record holding one line of text tagged with the output stream it came from.
 */
namespace GalteVex.V2.Engine.Python;

public sealed record PythonOutputLine(PythonOutputStream Stream, string Text);
