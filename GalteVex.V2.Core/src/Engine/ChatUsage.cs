/*
 * Input and output token counts reported for one chat turn.
 */
namespace GalteVex.V2.Core.Engine;

public sealed record ChatUsage(int InputTokens, int OutputTokens);
