using System.Globalization;
using System.Text;

namespace GalteVex.V2.Retrieval.Reranking;

/// <summary>
/// Minimal BERT WordPiece tokenizer — no ML dependency, same pure-C# rationale as the tensor kernels
/// (<see cref="GalteVex.V2.Core.Engine.TensorInferenceKernels"/>): kilobytes of code instead of megabytes of interop-
/// wrapped native library. Covers what the ms-marco per-(query,passage) tiny cross-encoders
/// (<c>ms-marco-TinyBERT-L2-v2</c> and friends) need: basic tokenization (whitespace, punctuation, and CJK isolation,
/// lowercase + accent strip to mirror an <c>*-uncased</c> vocab) then greedy longest-match-first WordPiece against the plain
/// <c>vocab.txt</c> that ships with those repos (no npm mirror exists for cross-encoders, so they come from HuggingFace).
/// Not a general tokenizer — single-sequence BERT only, no special tokens beyond [CLS]/[SEP].
/// </summary>
public sealed class WordPieceTokenizer
{
    /// <summary>
    /// Basic tokens longer than this become a single [UNK] without attempting any WordPiece
    /// matching.
    /// </summary>
    private const int MaxWordChars = 100;
    private readonly Dictionary<string, int> _vocab;

    public WordPieceTokenizer(IReadOnlyList<string> vocabLines)
    {
        // Ids are the zero-based line numbers, so blank lines still consume an id and later tokens
        // keep their position in the file.
        _vocab = new Dictionary<string, int>(vocabLines.Count, StringComparer.Ordinal);
        for (var i = 0; i < vocabLines.Count; i++)
        {
            var token = vocabLines[i].Trim();
            if (token.Length > 0)
            {
                // When a token appears twice, the first line wins and keeps its id.
                _vocab.TryAdd(token, i);
            }
        }

        // Construction fails fast if any of the four special tokens is absent, so the ids below
        // are always valid.
        ClsId = Require("[CLS]");
        SepId = Require("[SEP]");
        PadId = Require("[PAD]");
        UnkId = Require("[UNK]");
    }

    public static WordPieceTokenizer FromFile(string vocabPath) => new(File.ReadAllLines(vocabPath));

    public int ClsId { get; }

    public int SepId { get; }

    public int PadId { get; }

    public int UnkId { get; }

    private int Require(string token) =>
        _vocab.TryGetValue(token, out var id) ? id : throw new InvalidOperationException($"vocab.txt is missing {token}");

    /// <summary>Subword tokenization: basic tokens, each split into vocab subwords (greedy longest match, "##" continuation).</summary>
    public List<int> Tokenize(string text)
    {
        var ids = new List<int>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return ids;
        }

        foreach (var basic in BasicTokenize(text))
        {
            if (basic.Length > MaxWordChars)
            {
                ids.Add(UnkId);
                continue;
            }

            var subIds = new List<int>();
            var failed = false;
            var start = 0;
            while (start < basic.Length)
            {
                // Greedy longest match: start from the whole remainder and shrink from the right
                // until the vocab contains the piece.
                var end = basic.Length;
                var matched = -1;
                while (start < end)
                {
                    // Pieces after the first carry the "##" prefix, e.g. "playing" may split into
                    // "play" + "##ing".
                    var piece = (start > 0 ? "##" : string.Empty) + basic[start..end];
                    if (_vocab.TryGetValue(piece, out var id))
                    {
                        matched = id;
                        break;
                    }

                    end--;
                }

                if (matched < 0)
                {
                    // If any position has no match, the whole basic token collapses to one [UNK];
                    // partial subwords are discarded.
                    failed = true;
                    break;
                }

                subIds.Add(matched);
                start = end;
            }

            if (failed)
            {
                ids.Add(UnkId);
            }
            else
            {
                ids.AddRange(subIds);
            }
        }

        return ids;
    }

    /// <summary>Encodes one (query, passage) pair as a BERT sequence pair: [CLS] query [SEP] passage [SEP], with segment ids.</summary>
    public (long[] InputIds, long[] AttentionMask, long[] TokenTypeIds) EncodePair(string query, string passage, int maxTokens = 256)
    {
        var queryTokens = Tokenize(query);
        var passageTokens = Tokenize(passage);

        const int reserved = 3; // [CLS] + 2x [SEP]
        // The query gets at most a quarter of the budget but never less than 8 tokens; at 256 that
        // is 64, and any unused query share goes to the passage.
        var maxQuery = Math.Min(queryTokens.Count, Math.Max(8, maxTokens / 4));
        // At 256 with a 10-token query the passage gets 243; clamped to 0 so a tiny maxTokens
        // cannot produce a negative range.
        var maxPassage = Math.Max(0, maxTokens - reserved - maxQuery);
        if (queryTokens.Count > maxQuery)
        {
            queryTokens = queryTokens.GetRange(0, maxQuery);
        }

        if (passageTokens.Count > maxPassage)
        {
            passageTokens = passageTokens.GetRange(0, maxPassage);
        }

        // Count is never more than maxTokens when maxTokens is at least 11; below that the query
        // floor of 8 can exceed it.
        var count = reserved + queryTokens.Count + passageTokens.Count;
        var inputIds = new long[count];
        var mask = new long[count];
        var typeIds = new long[count];

        var pos = 0;
        inputIds[pos++] = ClsId;
        foreach (var t in queryTokens)
        {
            inputIds[pos++] = t;
        }

        inputIds[pos++] = SepId;
        var passageStart = pos;
        foreach (var t in passageTokens)
        {
            inputIds[pos++] = t;
        }

        // The trailing [SEP] occupies the last slot, so pos is not incremented past count.
        inputIds[pos] = SepId;
        for (var i = 0; i < count; i++)
        {
            mask[i] = 1; // no padding — single sequences, nothing batched together
        }

        for (var i = passageStart; i < count; i++)
        {
            typeIds[i] = 1; // segment A = query, segment B = passage (+ trailing [SEP])
        }

        return (inputIds, mask, typeIds);
    }

    /// <summary>
    /// BERT "basic" tokenization: lowercase and NFD-fold diacritics (roughly the no-accent convention of every <c>*-uncased</c>
    /// vocab this targets), drop control characters, split punctuation and CJK into their own tokens, split the rest on
    /// whitespace. An <c>*-uncased</c> vocab has no accented entries at all, so without this fold an accented name falls
    /// through to <c>[UNK]</c> and destroys the pair signal.
    /// </summary>
    public static IEnumerable<string> BasicTokenize(string text)
    {
        // Lowercasing comes before NFD, so each accented letter decomposes into a base letter plus
        // a combining mark, and the mark is dropped below.
        var normalized = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var current = new StringBuilder();
        foreach (var ch in normalized)
        {
            var category = char.GetUnicodeCategory(ch);
            // U+FFFD, the replacement character left by bad decoding, is dropped along with NUL
            // instead of becoming a token.
            if (category == UnicodeCategory.NonSpacingMark || ch == '\0' || ch == '\uFFFD')
            {
                continue;
            }

            // Control characters that count as whitespace, such as tab and newline, fall through
            // so they still split tokens.
            if (char.IsControl(ch) && !char.IsWhiteSpace(ch))
            {
                continue;
            }

            if (char.IsWhiteSpace(ch))
            {
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }

                continue;
            }

            if (IsPunctuation(ch, category) || IsCjk(ch))
            {
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }

                yield return ch.ToString();
                continue;
            }

            current.Append(ch);
        }

        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }

    private static bool IsPunctuation(char ch, UnicodeCategory category)
    {
        // These are the four printable ASCII non-alphanumeric ranges, so symbols like '$' or '^'
        // split as punctuation even though Unicode does not class them as such.
        if ((ch >= 33 && ch <= 47) || (ch >= 58 && ch <= 64) || (ch >= 91 && ch <= 96) || (ch >= 123 && ch <= 126))
        {
            return true;
        }

        // MathSymbol is included, so characters like '+' and '<' outside ASCII also become
        // standalone tokens.
        return category is UnicodeCategory.ConnectorPunctuation or UnicodeCategory.DashPunctuation or UnicodeCategory.OpenPunctuation
            or UnicodeCategory.ClosePunctuation or UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation
            or UnicodeCategory.OtherPunctuation or UnicodeCategory.MathSymbol;
    }

    /// <summary>
    /// Only BMP ideograph blocks are checked; characters outside the BMP arrive as surrogate pairs
    /// and are never isolated here.
    /// </summary>
    private static bool IsCjk(char ch) =>
        (ch >= 0x4E00 && ch <= 0x9FFF) || (ch >= 0x3400 && ch <= 0x4DBF) || (ch >= 0xF900 && ch <= 0xFAFF);
}
