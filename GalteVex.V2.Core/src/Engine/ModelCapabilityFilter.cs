/*
 * Ways to narrow a model list by reasoning or tool support.
 */
namespace GalteVex.V2.Core.Engine;

public enum ModelCapabilityFilter
{
    All,
    NonReasoning,
    ReasoningOnly,
    ToolCapable,
}
