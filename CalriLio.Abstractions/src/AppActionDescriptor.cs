/*
 * Describes one app action by its name, summary and risk level.
 */
namespace CalriLio.Abstractions;

public sealed record AppActionDescriptor(
    string Name,
    string Summary,
    ToolRiskLevel Risk);
