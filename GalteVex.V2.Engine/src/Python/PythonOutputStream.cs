/*
 * Distinguishes the standard output and standard error streams of a Python process.
 */
namespace GalteVex.V2.Engine.Python;

public enum PythonOutputStream { Stdout, Stderr }
