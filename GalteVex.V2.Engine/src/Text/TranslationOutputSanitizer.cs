using System;
using System.Text;
using System.Text.RegularExpressions;

namespace GalteVex.V2.Engine.Text;

/// <summary>
/// Single-pass cleanup applied to LLM output before it pops into a translation card. Strips
/// <c>&lt;think&gt;</c>...<c>&lt;/think&gt;</c> reasoning chunks, ANSI escape codes, control
/// bytes, BOM, leading <c>"Translation:"</c> labels, markdown fences, and wrapping quotes.
/// </summary>
public static class TranslationOutputSanitizer
{
    public static string Clean(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        // Think blocks go first so their contents never reach the label or quote checks; an
        // unclosed <think> stays in the text.
        var s = ThinkTagRegex.Replace(raw, string.Empty);
        s = AnsiEscapeRegex.Replace(s, string.Empty);
        s = StripBom(s);
        s = StripControlChars(s);
        // Trim before the label strip and fence match, since both are anchored at the start of the
        // string.
        s = s.Trim();
        s = LabelPrefixRegex.Replace(s, string.Empty);
        // Fence removal runs after label removal so "Translation: ```...```" still unwraps.
        s = UnwrapCodeFence(s);
        s = StripWrappingQuotes(s);
        // One more trim in case quote/fence removal exposed leading/trailing whitespace.
        return s.Trim();
    }

    // ---------------- Streaming variant ----------------

    /// <summary>
    /// Incremental sanitizer: handles <c>&lt;think&gt;</c>...<c>&lt;/think&gt;</c> chunks that span
    /// streaming-token boundaries via state. Push each token as it arrives; ANSI/control bytes are
    /// stripped per-token. Call <see cref="Flush"/> at end-of-stream to flush any buffered tail.
    /// Per-token API: heavier label/quote/fence cleanup is NOT applied — call
    /// <see cref="Clean"/> on accumulated raw text if you need that.
    /// </summary>
    public sealed class Streaming
    {
        private readonly StringBuilder _buf = new();
        private bool _insideThink;
        private bool _sawFirstVisible;

        /// <summary>Push one streamed token; returns cleaned fragment to display (may be empty).</summary>
        public string Push(string token)
        {
            if (string.IsNullOrEmpty(token)) return string.Empty;
            _buf.Append(token);
            return DrainSafe(isFinal: false);
        }

        /// <summary>End-of-stream: flush whatever's buffered.</summary>
        public string Flush()
        {
            // An unclosed think block at end of stream is discarded entirely.
            if (_insideThink) { _buf.Clear(); return string.Empty; }
            return DrainSafe(isFinal: true);
        }

        private string DrainSafe(bool isFinal)
        {
            var output = new StringBuilder();
            while (_buf.Length > 0)
            {
                var slice = _buf.ToString();
                if (_insideThink)
                {
                    var closeIdx = slice.IndexOf("</think>", StringComparison.OrdinalIgnoreCase);
                    if (closeIdx < 0)
                    {
                        // Inside an unclosed think block buffered text is dropped, except a short
                        // tail that may be the start of a close tag split across tokens.
                        if (slice.Length > 7) _buf.Remove(0, slice.Length - 7);
                        return output.ToString();
                    }
                    // Text after the close tag stays buffered and is processed on the next loop
                    // pass.
                    _buf.Remove(0, closeIdx + "</think>".Length);
                    _insideThink = false;
                    continue;
                }
                var openIdx = slice.IndexOf("<think>", StringComparison.OrdinalIgnoreCase);
                if (openIdx < 0)
                {
                    if (isFinal)
                    {
                        output.Append(CleanFragment(slice, isFinal: true));
                        _buf.Clear();
                    }
                    else if (slice.Length > 7)
                    {
                        var safe = slice[..(slice.Length - 7)];
                        output.Append(CleanFragment(safe, isFinal: false));
                        _buf.Remove(0, safe.Length);
                    }
                    return output.ToString();
                }
                if (openIdx > 0)
                {
                    var preText = slice[..openIdx];
                    output.Append(CleanFragment(preText, isFinal: false));
                }
                _buf.Remove(0, openIdx + "<think>".Length);
                _insideThink = true;
            }
            return output.ToString();
        }

        private string CleanFragment(string frag, bool isFinal)
        {
            if (frag.Length == 0) return string.Empty;
            var s = TranslationOutputSanitizer.AnsiEscapeRegex.Replace(frag, string.Empty);
            s = TranslationOutputSanitizer.StripBom(s);
            s = TranslationOutputSanitizer.StripControlChars(s);
            // Strip leading "Translation:" only at the very start of the stream.
            if (!_sawFirstVisible)
            {
                s = s.TrimStart();
                if (s.Length == 0) return string.Empty;
                s = TranslationOutputSanitizer.LabelPrefixRegex.Replace(s, string.Empty);
                // The label strip runs once; only after some visible text is emitted does it stop,
                // so whitespace-only tokens keep it armed.
                if (s.Length > 0) _sawFirstVisible = true;
            }
            // Trailing whitespace is kept mid-stream because it may separate words from the next
            // token.
            if (isFinal) s = s.TrimEnd();
            return s;
        }
    }

    // ---------------- Internals ----------------

    private static readonly Regex ThinkTagRegex = new(@"<think>[\s\S]*?</think>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // CSI sequences (ESC[ ... final byte).
    private static readonly Regex AnsiEscapeRegex = new(@"\x1B\[[0-?]*[ -/]*[@-~]", RegexOptions.Compiled);
    private static readonly Regex LabelPrefixRegex = new(@"^\s*(translation|translated text|output|result)\s*:\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches only when the whole string is one fenced block; a language tag after the backticks
    /// is allowed and dropped.
    /// </summary>
    private static readonly Regex CodeFenceRegex = new(@"^```[a-zA-Z0-9_-]*\s*\n([\s\S]*?)\n```\s*$", RegexOptions.Compiled);

    private static string StripBom(string s) =>
        (s.Length > 0 && (s[0] == '\uFEFF' || s[0] == '\uFFFE')) ? s[1..] : s;

    private static string StripControlChars(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Keep newline / carriage return / tab; drop other C0 control bytes.
            if (c == '\n' || c == '\r' || c == '\t') { sb.Append(c); continue; }
            if (c < 0x20) continue;
            // Removes DEL and the C1 range 0x80–0x9F as well as C0 below.
            if (c is >= '\x7F' and <= '\u009F') continue; // DEL + C1
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static string UnwrapCodeFence(string s)
    {
        var m = CodeFenceRegex.Match(s);
        return m.Success ? m.Groups[1].Value : s;
    }

    private static string StripWrappingQuotes(string s)
    {
        if (s.Length < 2) return s;
        var first = s[0];
        var last = s[^1];
        var pair = (first == '"' && last == '"')
            || (first == '\'' && last == '\'')
            || (first == '\u201C' && last == '\u201D')
            || (first == '\u00AB' && last == '\u00BB');
        // Quotes are only removed when the same opening character does not appear inside, so text
        // like "a" and "b" is left intact.
        if (pair && !s.AsSpan(1, s.Length - 2).Contains(first))
            return s[1..^1];
        return s;
    }
}
