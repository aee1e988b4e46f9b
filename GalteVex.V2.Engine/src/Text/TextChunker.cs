using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalteVex.V2.Engine.Text;

/// <summary>
/// Splits long text into chunks that fit a token budget, preferring paragraph then sentence boundaries.
/// Token-agnostic: callers supply a character budget derived from the fit-check budget and the model's
/// chars-per-token estimate (see <see cref="CharsPerToken"/>).
/// </summary>
public static class TextChunker
{
    // Empirical chars-per-token for Latin+CJK mix.
    public const double CharsPerToken = 3.2;

    // Default char budget if the caller has no token budget handy.
    public const int DefaultMaxChars = 6_000;

    /// <summary>
    /// Two or more line breaks, each optionally followed by spaces or tabs, mark a paragraph
    /// boundary; the separators are discarded.
    /// </summary>
    private static readonly Regex ParagraphSplit = new("(\\r?\\n[ \\t]*){2,}", RegexOptions.Compiled);
    // Sentence boundary: . ! ? followed by whitespace, OR CJK 。！？ followed by whitespace. Lookbehind keeps punctuation on the leading side.
    private static readonly Regex SentenceSplit = new("(?<=[\\.!\\?\\u3002\\uFF01\\uFF1F])\\s+", RegexOptions.Compiled);

    /// <summary>
    /// Splits <paramref name="input"/> greedily on paragraphs, then sentences, then hard-wraps the
    /// last-resort case. Each returned chunk is &lt;= <paramref name="maxChars"/> chars except when a single
    /// token exceeds the budget and cannot be split further (then it is hard-chunked at char granularity).
    /// </summary>
    public static IReadOnlyList<string> Chunk(string input, int maxChars = DefaultMaxChars)
    {
        if (string.IsNullOrEmpty(input)) return Array.Empty<string>();
        // Short input is returned whole, untrimmed, even if it is only whitespace.
        if (input.Length <= maxChars) return new[] { input };

        var chunks = new List<string>();
        var paragraphs = ParagraphSplit.Split(input);
        var buf = new System.Text.StringBuilder();
        foreach (var para in paragraphs)
        {
            // Blank fragments from leading or trailing separators are dropped rather than emitted
            // as empty chunks.
            if (string.IsNullOrWhiteSpace(para)) continue;
            if (para.Length > maxChars)
            {
                // Paragraph itself over budget – break into sentences.
                FlushBuffer(buf, chunks);
                // The buffer is flushed first so chunk order matches source order.
                foreach (var sentenceChunk in SplitOverLong(para, maxChars))
                    chunks.Add(sentenceChunk);
                continue;
            }
            // The 2 accounts for the "\n\n" joiner added below. Example: buffer 5,990 plus
            // paragraph 10 gives 6,002 over 6,000, so flush first.
            if (buf.Length > 0 && buf.Length + 2 + para.Length > maxChars) FlushBuffer(buf, chunks);
            if (buf.Length > 0) buf.Append("\n\n");
            buf.Append(para);
        }
        FlushBuffer(buf, chunks);
        return chunks;
    }

    /// <summary>Convert a token budget back into a char budget using the calibrated estimate.</summary>
    public static int CharBudgetFromTokens(int tokenBudget) => Math.Max(512, (int)(tokenBudget * CharsPerToken));

    private static void FlushBuffer(System.Text.StringBuilder buf, List<string> sink)
    {
        if (buf.Length == 0) return;
        sink.Add(buf.ToString());
        buf.Clear();
    }

    private static IEnumerable<string> SplitOverLong(string paragraph, int maxChars)
    {
        // Whitespace between sentences is replaced by a single space when they are rejoined.
        var sentences = SentenceSplit.Split(paragraph);
        var current = new System.Text.StringBuilder();
        foreach (var s in sentences)
        {
            if (s.Length > maxChars)
            {
                if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
                foreach (var hardChunk in HardWrap(s, maxChars)) yield return hardChunk;
                continue;
            }
            // The 1 accounts for the space joiner appended below.
            if (current.Length > 0 && current.Length + 1 + s.Length > maxChars)
            {
                yield return current.ToString();
                current.Clear();
            }
            if (current.Length > 0) current.Append(' ');
            current.Append(s);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    private static IEnumerable<string> HardWrap(string text, int maxChars)
    {
        int pos = 0;
        while (pos < text.Length)
        {
            int remaining = text.Length - pos;
            int take = Math.Min(maxChars, remaining);
            if (take < remaining)
            {
                int lastSpace = text.AsSpan(pos, take).LastIndexOfAny(' ', '\t', '\n');
                // Only break at whitespace if it lies past the halfway point; otherwise cut
                // mid-word to avoid tiny chunks. Example: maxChars 100 and last space at 30 gives
                // a hard cut at 100.
                if (lastSpace > maxChars / 2) take = lastSpace;
            }
            yield return text.Substring(pos, take);
            // Whitespace at the break is skipped so the next chunk does not start with it.
            pos += take;
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }
    }
}
