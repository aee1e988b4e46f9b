/*
 * Holds an AppUse action's outcome as an Ok flag plus detail text, built through the static
 * factories.
 */
namespace CalriLio.Abstractions;

public sealed record AppUseResult(bool Ok, string Detail)
{
    public static AppUseResult Success(string detail = "ok") => new(true, detail);

    public static AppUseResult Fail(string detail) => new(false, detail);

    /// <summary>
    /// Joins both parts into one detail, so Fail("x", "y") yields "x: y".
    /// </summary>
    public static AppUseResult Fail(string code, string explanation) => new(false, $"{code}: {explanation}");
}
