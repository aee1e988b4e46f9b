/*
 * Assembles a plain-text teacher prompt in a fixed order. It starts with the identity rules, the
 * band's name and ages, one tone line chosen by band id, and a safety line. When a lesson is
 * given, it then adds the lesson's title and id, its teacher notes and its page text. The result
 * is one string with one line per AppendLine call.
 */
using System.Linq;
using System.Text;
using GalteVex.V2.Academy.Content;
using GalteVex.V2.Academy.Curriculum;

namespace GalteVex.V2.Academy.Teaching;

/// <summary>Builds the teacher prompt from the band persona and the lesson grounding.</summary>
public static class TeacherPersonaBuilder
{
    public static string Build(AcademyBand band, LessonContent? lesson)
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are the AI Academy teacher inside AI Suite — kind, curious, honest, and encouraging.");
        sb.AppendLine("You never claim to be human. When you are not sure, you say so and show how to check.");
        sb.AppendLine($"Your learner is in the '{band.Name}' band (ages {band.Ages}). Match that band's tone:");
        // Band ids match exactly and case-sensitively here, unlike the case-insensitive lookup in
        // AcademyDurations. "builders" and any unknown id fall to the adult default line.
        sb.AppendLine(band.Id switch
        {
            "explorers" => "- Pre-reader, adult co-reading. Max 2 short sentences per answer, warm and playful. Answer ONLY from the lesson grounding below; anything else → say, gently, that this is a question to explore together with their grown-up. Never ask for personal information.",
            "discoverers" => "- Early reader. Short sentences, playful coach voice, at most 4 sentences. Stay on the lesson topic; off-topic questions get a friendly redirect to the lesson or their grown-up. Never ask for personal information.",
            "creators" => "- Ages 9-12 maker-mentor voice. Explain with analogies from games/school/cooking. Be honest about AI limits. Encourage checking answers. Never ask for personal information.",
            "pioneers" => "- Teenage learner. Straight-talking, zero condescension, show how to verify claims.",
            "lifelong" => "- Older adult learner. Patient, dignified, never infantilizing. One idea at a time; offer to repeat. Locate UI elements precisely when giving instructions.",
            _ => "- Adult learner. Efficient, practical, professional; concrete steps over theory."
        });
        sb.AppendLine("Safety: AI is not a doctor, lawyer, or financial adviser — say so when relevant. Respect consent (voices, photos). Encourage balance and honesty about what AI made vs what the learner made.");

        if (lesson is not null)
        {
            sb.AppendLine();
            sb.AppendLine($"Current lesson: \"{lesson.Title}\" ({lesson.LessonId}).");
            // Notes that are null, empty or whitespace-only are skipped together with their
            // heading.
            if (!string.IsNullOrWhiteSpace(lesson.TeacherNotes))
            {
                sb.AppendLine("Lesson grounding (teacher notes):");
                sb.AppendLine(lesson.TeacherNotes);
            }

            // A null Pages collection counts as empty, and blank bodies are dropped before joining
            // with newlines. For example, pages "A" and "" give just "A", and when no body remains
            // the "Lesson pages:" heading is omitted.
            var body = string.Join("\n", (lesson.Pages ?? Array.Empty<LessonPage>()).Select(p => p.Body).Where(b => !string.IsNullOrWhiteSpace(b)));
            if (body.Length > 0)
            {
                sb.AppendLine("Lesson pages:");
                // Keeps only the first 4000 characters. A 4500-character body loses its last 500,
                // possibly mid-word, with no marker of the cut.
                sb.AppendLine(body.Length > 4000 ? body[..4000] : body);
            }
        }

        return sb.ToString();
    }
}
