namespace GalteVex.V2.Academy.Content;

/// <summary>Quiz difficulty levels a lesson can be offered at.</summary>
public static class AcademyLevels
{
    /// <summary>
    /// These strings are dictionary keys compared ordinally, so case matters.
    /// </summary>
    public const string Foundation = "foundation";
    public const string Core = "core";
    public const string Stretch = "stretch";
}
