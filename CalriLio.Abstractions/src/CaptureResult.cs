namespace CalriLio.Abstractions;

/// <summary>The answer of app.screenshot: PNG bytes and their size, or a result code.</summary>
public sealed record CaptureResult(bool Ok, byte[]? Png, int Width, int Height, string? Code, string Detail)
{
    public static CaptureResult Success(byte[] png, int width, int height, string detail) => new(true, png, width, height, null, detail);

    public static CaptureResult Fail(string code, string explanation) => new(false, null, 0, 0, code, explanation);
}
