/*
 * Serves MCP-style JSON-RPC over a pair of text streams, reading one JSON request per line and
 * writing one response line back. RunAsync parses and filters each line, then dispatches by method
 * name. The tools methods delegate to the injected IMcpServer, and the options supply the protocol
 * version and server identity reported by initialize. Every handler outcome, including a thrown
 * exception, is turned into either a result or an error object carrying the request's id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalriLio.Mcp
{
    public sealed class StdioMcpServer
    {
        private readonly IMcpServer _server;
        private readonly StdioMcpServerOptions _options;

        public StdioMcpServer(IMcpServer server, StdioMcpServerOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(server);
            _server = server;
            // With no options given, the defaults from a fresh StdioMcpServerOptions are used for
            // initialize.
            _options = options ?? new StdioMcpServerOptions();
        }

        public async Task RunAsync(TextReader reader, TextWriter writer, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(reader);
            ArgumentNullException.ThrowIfNull(writer);

            // The loop ends on cancellation, on end of input, or when a canceled read throws
            // OperationCanceledException, which is caught and treated as a normal stop.
            while (!ct.IsCancellationRequested)
            {
                string? line;
                try { line = await reader.ReadLineAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                if (line is null) break; // EOF

                // Blank lines, unparseable JSON and JSON that is not an object are all dropped
                // without writing any response.
                if (string.IsNullOrWhiteSpace(line)) continue;

                JsonNode? request;
                try { request = JsonNode.Parse(line); }
                catch (JsonException) { continue; } // discard malformed lines silently

                if (request is not JsonObject) continue;

                var idNode = request["id"];
                // A method that is not a JSON string, such as a number, yields null here, so that
                // line is skipped.
                var method = request["method"] is JsonValue mv && mv.TryGetValue<string>(out var m) ? m : null;
                var @params = request["params"] as JsonObject ?? new JsonObject();

                // A missing id and "id": null both read as null, so both are treated as
                // notifications and get no reply.
                if (method is null || idNode is null) continue; // only requests, not notifications

                JsonNode? result = null;
                JsonObject? error = null;

                try
                {
                    switch (method)
                    {
                        case "initialize":
                            result = BuildInitializeResult();
                            break;
                        case "ping":
                            result = new JsonObject();
                            break;
                        case "tools/list":
                            result = await BuildToolsListAsync(ct).ConfigureAwait(false);
                            break;
                        case "tools/call":
                            result = await BuildToolsCallAsync(@params, ct).ConfigureAwait(false);
                            break;
                        // agent/turn returns the same -32601 code as an unknown method, but with
                        // its own message.
                        case "agent/turn":
                            error = new JsonObject
                            {
                                ["code"] = -32601,
                                ["message"] = "agent/turn not yet implemented",
                            };
                            break;
                        default:
                            error = new JsonObject
                            {
                                ["code"] = -32601,
                                ["message"] = $"method not found: {method}",
                            };
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Handler exceptions become -32603 with the exception text, so tools/call
                    // without a name still gets a reply keyed to its id.
                    error = new JsonObject
                    {
                        ["code"] = -32603,
                        ["message"] = ex.Message,
                    };
                }

                // The id is cloned because a JsonNode can have only one parent, and idNode is
                // still attached to request.
                var response = new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = idNode.DeepClone(),
                };

                if (error is not null)
                {
                    response["error"] = error;
                }
                else
                {
                    // A handler that set neither a result nor an error still produces an empty
                    // result object.
                    response["result"] = result ?? new JsonObject();
                }

                // Each response is written as a single line and flushed right away, so the reader
                // sees it without waiting for buffered output.
                await writer.WriteLineAsync(response.ToJsonString().AsMemory(), ct).ConfigureAwait(false);
                await writer.FlushAsync(ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The response advertises only a tools capability, with listChanged false, meaning the
        /// tool list is not announced as changing.
        /// </summary>
        private JsonObject BuildInitializeResult()
            => new()
            {
                ["protocolVersion"] = _options.ProtocolVersion,
                ["capabilities"] = new JsonObject
                {
                    ["tools"] = new JsonObject { ["listChanged"] = false },
                },
                ["serverInfo"] = new JsonObject
                {
                    ["name"] = _options.ServerName,
                    ["version"] = _options.ServerVersion,
                },
            };

        private async Task<JsonObject> BuildToolsListAsync(CancellationToken ct)
        {
            var descriptors = await _server.ListToolsAsync(ct).ConfigureAwait(false);
            var tools = new JsonArray();
            foreach (var d in descriptors)
            {
                JsonNode? schema;
                // A schema that fails to parse becomes an empty object, and the text "null", which
                // parses to null, falls back the same way at the Add below.
                try { schema = JsonNode.Parse(d.InputSchemaJson); }
                catch (JsonException) { schema = new JsonObject(); }

                tools.Add(new JsonObject
                {
                    ["name"] = d.Name,
                    ["description"] = d.Description,
                    ["inputSchema"] = schema ?? new JsonObject(),
                });
            }
            return new JsonObject { ["tools"] = tools };
        }

        private async Task<JsonObject> BuildToolsCallAsync(JsonObject @params, CancellationToken ct)
        {
            // A name that is not a string makes GetValue throw, and this also surfaces as a -32603
            // error.
            var name = @params["name"]?.GetValue<string>();
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("'name' is required");

            var argsNode = @params["arguments"];
            // The arguments are passed on as raw JSON text; when they are absent, an empty object
            // "{}" is sent.
            var argsJson = argsNode is not null ? argsNode.ToJsonString() : "{}";

            var result = await _server.CallToolAsync(name, argsJson, ct).ConfigureAwait(false);

            // The tool's text output is wrapped as a single text content item, and null output
            // becomes an empty string.
            var content = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "text",
                    ["text"] = result.OutputText ?? string.Empty,
                },
            };

            var resultNode = new JsonObject
            {
                ["content"] = content,
                ["isError"] = result.IsError,
            };

            // Structured: if the result is already valid JSON, surface it
            if (result.Structured is string s && !string.IsNullOrEmpty(s))
            {
                // Structured output is attached only when it parses to a non-null node; invalid
                // JSON is left out quietly.
                try
                {
                    var parsed = JsonNode.Parse(s);
                    if (parsed is not null)
                        resultNode["structuredContent"] = parsed;
                }
                catch (JsonException) { /* not valid JSON, skip */ }
            }

            return resultNode;
        }
    }
}
