// Stand-in for the Piper executable: `piper --model <voice.onnx> [--config <voice.onnx.json>]
// --output_raw [--length_scale <x>]` reads text lines on stdin and writes raw PCM16 mono to stdout
// at the voice's sample rate (audio.sample_rate of the config, default 22050). Instead of speech
// each line is a 220 Hz tone of 60 ms a character, times the length scale.
using System.Buffers.Binary;
using System.Globalization;
using System.Text.Json;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var model = Arg("--model");
if (model is null || !File.Exists(model) || !args.Contains("--output_raw"))
{
    Console.Error.WriteLine("usage: piper --model <voice.onnx> [--config <voice.onnx.json>] --output_raw [--length_scale <x>]");
    return 1;
}
using var config = JsonDocument.Parse(File.ReadAllText(Arg("--config") ?? model + ".json"));
var rate = config.RootElement.TryGetProperty("audio", out var audio) && audio.TryGetProperty("sample_rate", out var sr) ? sr.GetInt32() : 22050;
var scale = double.Parse(Arg("--length_scale") ?? "1", CultureInfo.InvariantCulture);

using var stdout = Console.OpenStandardOutput();
while (Console.In.ReadLine() is { } line)
{
    var pcm = new byte[(int)(rate * 0.06 * scale * line.Length) * 2];
    for (var i = 0; i < pcm.Length / 2; i++)
        BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 220 * i / rate)));
    stdout.Write(pcm);
}
return 0;
