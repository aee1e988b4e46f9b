using GalteVex.V2.Academy.Curriculum;

namespace GalteVex.V2.Academy.UI.Desktop.ViewModels;

/// <summary>One age group in the learner form's picker.</summary>
public sealed record AgeBandOption(AcademyBand Band)
{
    public string Display => $"{Band.Name} (ages {Band.Ages})";
}
