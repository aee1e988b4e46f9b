using System.Text.Json;
using CalriLio.Abstractions;

namespace CalriLio.Mcp;
