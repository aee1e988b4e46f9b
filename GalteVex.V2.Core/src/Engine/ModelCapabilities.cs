/*
 * Bit flags, so one model can combine capabilities, e.g. Chat | Tools = 3.
 */
namespace GalteVex.V2.Core.Engine;

[Flags]
public enum ModelCapabilities
{
    None = 0,
    Chat = 1,
    Tools = 2,
    Vision = 4,
    Audio = 8,
    Embedding = 16,
    Reasoning = 32,
}
