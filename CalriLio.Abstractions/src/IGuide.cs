using System.Text.Json;

namespace CalriLio.Abstractions;
