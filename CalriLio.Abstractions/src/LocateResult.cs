namespace CalriLio.Abstractions;

/// <summary>The answer of app.locate: the bounds, or a result code with its explanation.</summary>
public sealed record LocateResult(bool Ok, ElementBounds? Bounds, string? Code, string Detail)
{
    public static LocateResult Success(ElementBounds bounds, string detail) => new(true, bounds, null, detail);

    public static LocateResult Fail(string code, string explanation) => new(false, null, code, explanation);
}
