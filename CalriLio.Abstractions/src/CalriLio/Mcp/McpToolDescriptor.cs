namespace CalriLio.Mcp;

/// <summary>One MCP tool as tools/list names it; <see cref="InputSchemaJson"/> is its JSON Schema.</summary>
public sealed record McpToolDescriptor(string Name, string Description, string InputSchemaJson);
