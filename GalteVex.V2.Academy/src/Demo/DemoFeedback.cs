namespace GalteVex.V2.Academy.Demo;

/// <summary>Where the fake mouse believes the target is, in screen px.</summary>
public sealed record DemoTargetRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Midpoint, e.g. X 100 and Width 50 give CenterX 125.
    /// </summary>
    public double CenterX => X + Width / 2d;
    public double CenterY => Y + Height / 2d;
}

public sealed record DemoStepResult(bool Ok, string? Detail = null)
{
    /// <summary>
    /// One shared instance with null Detail; its positional properties are init-only.
    /// </summary>
    public static readonly DemoStepResult Success = new(true);
    public static DemoStepResult Fail(string detail) => new(false, detail);
}
