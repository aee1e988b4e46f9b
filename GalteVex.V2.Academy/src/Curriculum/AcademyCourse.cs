namespace GalteVex.V2.Academy.Curriculum;

/// <summary>A course: its ordered units, and per-band <b>depth</b> — how much of it a band is served,
/// so one course runs from a gentle taster to a full deep dive across the bands.</summary>
/// <param name="DepthByBand">Band id → depth <c>0..3</c> (0 = not served). Per the council: 0 not served; 1 a
/// single celebration per unit with no choices; 2 the shorter lessons (<c>min_depth ≤ 2</c>); 3 everything.</param>
public sealed record AcademyCourse(
    string Id,
    int Order,
    string Title,
    string Summary,
    IReadOnlyDictionary<string, int> DepthByBand,
    IReadOnlyList<string> Requires,
    IReadOnlyList<AcademyUnit> Units)
{
    /// <summary>How much of this course a band is served (0..3); an unknown band gets the deepest, defensively.</summary>
    public int DepthFor(string bandId) =>
        DepthByBand.TryGetValue(bandId, out var depth) ? Math.Clamp(depth, 0, 3) : 3;
}
