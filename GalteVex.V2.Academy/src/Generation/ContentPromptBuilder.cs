/*
 * Builds one text prompt for generating a lesson by joining three embedded markdown resources with
 * details pulled from the curriculum. Build resolves the lesson and band first, then writes the
 * master prompt, the filtered style guide, an optional course brief, a target-lesson block, the
 * schema and a closing instruction, in that order. ExtractBandSection cuts the style guide down to
 * the matching sections. Each resource is read at most once per builder instance, on its first
 * use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GalteVex.V2.Academy.Curriculum;

namespace GalteVex.V2.Academy.Generation;

/// <summary>
/// Assembles the runtime lesson-generation prompt from the authoring assets embedded as
/// resources: master system prompt + ONLY the selected band's style-guide section (cross-band
/// sections included) + the content schema + a target-lesson block drawn from the curriculum.
/// Provider-independent: returns the full prompt text; the caller decides where it runs.
/// </summary>
public sealed class ContentPromptBuilder
{
    private const string MasterResource = "GalteVex.V2.Academy.Assets.generation.master-system-prompt.md";
    private const string StyleResource = "GalteVex.V2.Academy.Assets.generation.age-band-style-guides.md";
    private const string SchemaResource = "GalteVex.V2.Academy.Assets.generation.content-schema.md";

    /// <summary>
    /// A missing resource surfaces as an InvalidOperationException on the first Build call, not at
    /// construction.
    /// </summary>
    private readonly Lazy<string> _master = new(() => ReadResource(MasterResource));
    private readonly Lazy<string> _styles = new(() => ReadResource(StyleResource));
    private readonly Lazy<string> _schema = new(() => ReadResource(SchemaResource));

    public string Build(
        AcademyCurriculum curriculum,
        string qualifiedLessonId,
        string bandId,
        string? courseBrief = null)
    {
        // The lesson is checked before the band, so a call where both are unknown reports the
        // lesson.
        var resolved = curriculum.Resolve(qualifiedLessonId)
                       ?? throw new ArgumentException($"Unknown lesson '{qualifiedLessonId}'.", nameof(qualifiedLessonId));
        var band = curriculum.Band(bandId) ?? throw new ArgumentException($"Unknown band '{bandId}'.", nameof(bandId));
        var (course, unit, lesson) = resolved;

        var sb = new StringBuilder();
        sb.AppendLine(_master.Value);
        sb.AppendLine();
        sb.AppendLine("## Age-band style guide (LAW for this run)");
        sb.AppendLine(ExtractBandSection(_styles.Value, band.Id));
        sb.AppendLine();
        // A null, empty or whitespace-only brief leaves out the whole section, heading included.
        if (!string.IsNullOrWhiteSpace(courseBrief))
        {
            sb.AppendLine("## Course brief");
            sb.AppendLine(courseBrief);
            sb.AppendLine();
        }
        sb.AppendLine("## Target lesson");
        sb.AppendLine($"- Course: {course.Id} — {course.Title}");
        sb.AppendLine($"- Unit: {unit.Id} — {unit.Title}");
        sb.AppendLine($"- Lesson: {lesson.Id} — {lesson.Title}");
        // The id is rebuilt from the resolved parts rather than echoing the caller's input string.
        sb.AppendLine($"- Fully-qualified lessonId: {AcademyCurriculum.QualifiedLessonId(course, unit, lesson)}");
        sb.AppendLine($"- Band: {band.Id} ({band.Name}, ages {band.Ages})");
        sb.AppendLine($"- topicTags: {string.Join(", ", lesson.TopicTags)}");
        sb.AppendLine($"- Hands-on apps: {(lesson.Apps.Count > 0 ? string.Join(", ", lesson.Apps) : "(none)")}");
        sb.AppendLine();
        sb.AppendLine("## Output schema (galtevex-academy-lesson/v1)");
        sb.AppendLine(_schema.Value);
        sb.AppendLine();
        sb.AppendLine(
            $"Generate the lesson file for lessonId `{AcademyCurriculum.QualifiedLessonId(course, unit, lesson)}`, " +
            $"band `{band.Id}`. Output ONLY the JSON document, no markdown fences, no commentary.");
        return sb.ToString();
    }

    /// <summary>
    /// Extracts the style-guide sections for <paramref name="bandId"/>: every section whose
    /// heading names that band, plus the cross-band sections when present.
    /// </summary>
    internal static string ExtractBandSection(string styleGuides, string bandId)
    {
        // Line endings are normalised so the kept lines carry no stray "\r" before AppendLine adds
        // its own newline.
        var lines = styleGuides.Replace("\r\n", "\n").Split('\n');
        var keep = new StringBuilder();
        // Text before the first heading is dropped because inclusion starts off.
        var include = false;
        foreach (var line in lines)
        {
            // Only level-two headings switch inclusion; "### " subheadings do not match the
            // prefix, so they follow their parent section.
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                // For band "builders", "## Builders (`builders`)" and "## Cross-band rules" are
                // kept, while a heading that names the band without backticks is not.
                include = line.Contains($"`{bandId}`", StringComparison.Ordinal) ||
                          line.Contains("Cross-band", StringComparison.OrdinalIgnoreCase);
            }
            if (include)
            {
                keep.AppendLine(line);
            }
        }
        // When no heading matches, the whole guide is returned unfiltered instead of an empty
        // section.
        return keep.Length > 0 ? keep.ToString() : styleGuides;
    }

    private static string ReadResource(string name)
    {
        var assembly = typeof(ContentPromptBuilder).Assembly;
        using var stream = assembly.GetManifestResourceStream(name)
                           ?? throw new InvalidOperationException($"Embedded prompt resource '{name}' is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
