/*
 * Supplies the curriculum from an assembly resource, deserialized on the first read of Current and
 * shared after that.
 */
using System.Text.Json;

namespace GalteVex.V2.Academy.Curriculum;

/// <summary>The curriculum built into the program (<c>curriculum/en.json</c>), parsed once on first use.</summary>
public sealed class EmbeddedCurriculumProvider : ICurriculumProvider
{
    private const string Resource = "GalteVex.V2.Academy.Assets.curriculum.en.json";

    /// <summary>
    /// Lazy's default mode is thread-safe, so concurrent first reads parse only once, and a thrown
    /// exception is cached and rethrown on later reads.
    /// </summary>
    private readonly Lazy<AcademyCurriculum> _current = new(() =>
    {
        using var stream = typeof(EmbeddedCurriculumProvider).Assembly.GetManifestResourceStream(Resource)
                           ?? throw new InvalidOperationException($"Embedded curriculum '{Resource}' is missing.");
        return JsonSerializer.Deserialize<AcademyCurriculum>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))
               ?? throw new InvalidOperationException("The embedded curriculum is empty.");
    });

    public AcademyCurriculum Current => _current.Value;
}
