/*
 * Maintains an in-memory BM25 lexical index over document chunks, plus the tokenizer used for both
 * indexing and queries. AddDocument tokenizes each chunk, appends it to a global chunk list, and
 * records per-term frequencies in postings that are keyed by global chunk ordinal. RemoveDocument
 * tombstones those slots instead of shrinking the lists, so ordinals held in postings stay valid.
 * Search scores only live chunks and uses the live chunk count and live token total for IDF and
 * average length.
 */
using System.Globalization;

namespace GalteVex.V2.Retrieval.Lexical;

public sealed class Bm25Index
{
    /// <summary>
    /// Standard BM25 parameters: K1 caps how much repeated terms help, and B sets how strongly
    /// chunk length is normalised.
    /// </summary>
    private const float K1 = 1.2f;
    private const float B = 0.75f;
    private readonly Dictionary<string, Posting> _postings = new(StringComparer.Ordinal);
    /// <summary>
    /// The list index is the global chunk ordinal; tombstoned slots become (string.Empty, -1), so
    /// the list only grows.
    /// </summary>
    private readonly List<(string DocId, int ChunkOrdinal)> _chunks = [];
    private readonly List<int> _chunkLengths = [];
    private readonly Dictionary<string, List<int>> _docChunkOrds = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the sum of live chunk lengths because removal subtracts each chunk's length, which
    /// keeps avgLength in Search over live chunks only.
    /// </summary>
    private long _totalTokens;

    public int ChunkCount => _chunks.Count;

    public int DocumentCount => _docChunkOrds.Count;

    public bool ContainsDocument(string docId) => _docChunkOrds.ContainsKey(docId);

    /// <summary>Indexes a document chunk by chunk. Call again with changed text to re-index (the old chunks are tombstoned).</summary>
    public void AddDocument(string docId, IReadOnlyList<string> chunkTexts)
    {
        if (string.IsNullOrEmpty(docId))
        {
            throw new ArgumentException("docId required", nameof(docId));
        }

        ArgumentNullException.ThrowIfNull(chunkTexts);
        // Re-adding a document first drops its old chunks so postings from the previous text
        // cannot keep scoring.
        if (_docChunkOrds.ContainsKey(docId))
        {
            RemoveDocument(docId);
        }

        var ordinals = new List<int>(chunkTexts.Count);
        for (var chunkOrdinal = 0; chunkOrdinal < chunkTexts.Count; chunkOrdinal++)
        {
            var tokens = LexicalTokenizer.Tokenize(chunkTexts[chunkOrdinal]);
            // The ordinal is the slot about to be appended; for example, after five chunks exist,
            // the next chunk gets 5.
            var globalOrd = _chunks.Count;
            _chunks.Add((docId, chunkOrdinal));
            _chunkLengths.Add(tokens.Count);
            _totalTokens += tokens.Count;
            ordinals.Add(globalOrd);
            // Empty chunks still take a slot and count as live, lowering the average length, but
            // they add no postings and cannot match.
            if (tokens.Count == 0)
            {
                continue;
            }

            var termFreq = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var token in tokens)
            {
                termFreq[token] = termFreq.TryGetValue(token, out var count) ? count + 1 : 1;
            }

            foreach (var (term, frequency) in termFreq)
            {
                if (!_postings.TryGetValue(term, out var posting))
                {
                    _postings[term] = posting = new Posting();
                }

                posting.Entries.Add((globalOrd, frequency));
            }
        }

        _docChunkOrds[docId] = ordinals;
    }

    /// <summary>Forgets a document's chunks: they are tombstoned and their posting entries dropped.</summary>
    public void RemoveDocument(string docId)
    {
        if (!_docChunkOrds.Remove(docId, out var ordinals))
        {
            return;
        }

        var dead = new HashSet<int>(ordinals);
        foreach (var ord in ordinals)
        {
            // Zeroing the length and tombstoning the slot keep earlier ordinals stable for the
            // remaining postings.
            _totalTokens -= _chunkLengths[ord];
            _chunkLengths[ord] = 0;
            _chunks[ord] = (string.Empty, -1);
        }

        foreach (var posting in _postings.Values)
        {
            // Every posting list is scanned, so removal costs time proportional to the whole
            // vocabulary.
            posting.Entries.RemoveAll(entry => dead.Contains(entry.ChunkOrd));
        }
    }

    /// <summary>Top chunks for the given query, scored with BM25. Empty query/index yields nothing.</summary>
    public IReadOnlyList<LexicalHit> Search(string query, int topK)
    {
        var queryTokens = LexicalTokenizer.Tokenize(query);
        if (queryTokens.Count == 0 || topK <= 0 || ChunkCount == 0)
        {
            return [];
        }

        var liveChunks = _chunks.Count(chunk => chunk.ChunkOrdinal >= 0);
        if (liveChunks == 0)
        {
            return [];
        }

        var avgLength = Math.Max(1.0, (double)_totalTokens / liveChunks);
        var chunkScores = new Dictionary<int, float>();
        foreach (var term in queryTokens.Distinct(StringComparer.Ordinal))
        {
            if (!_postings.TryGetValue(term, out var posting) || posting.Entries.Count == 0)
            {
                continue;
            }

            var df = posting.Entries.Count;
            // The 1 + inside the log keeps IDF positive even for common terms; for example, 10
            // live chunks with df = 2 gives log(1 + 8.5 / 2.5) ≈ 1.48.
            var idf = (float)Math.Log(1.0 + (liveChunks - df + 0.5) / (df + 0.5));
            foreach (var (chunkOrd, termFreq) in posting.Entries)
            {
                if (_chunks[chunkOrd].ChunkOrdinal < 0)
                {
                    continue; // tombstone
                }

                // For example, termFreq 2 in a chunk of average length gives 2 × 2.2 / (2 + 1.2) =
                // 1.375, and longer chunks shrink this.
                var tf = termFreq * (K1 + 1f) / (termFreq + (K1 * (1f - B + (B * (float)(_chunkLengths[chunkOrd] / avgLength)))));
                chunkScores[chunkOrd] = chunkScores.TryGetValue(chunkOrd, out var existing) ? existing + (idf * tf) : idf * tf;
            }
        }

        if (chunkScores.Count == 0)
        {
            return [];
        }

        // Ties go to the lower global ordinal, meaning the earlier-added chunk, so the ordering is
        // deterministic.
        return chunkScores.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Take(topK)
            .Select(kv => new LexicalHit(_chunks[kv.Key].DocId, _chunks[kv.Key].ChunkOrdinal, kv.Value)).ToList();
    }

    private sealed class Posting
    {
        public readonly List<(int ChunkOrd, int TermFreq)> Entries = [];
    }
}

/// <summary>Invariant-culture tokenizer: lower-cased letter/digit runs, per EMBEDDING-CONTEXT.md.</summary>
public static class LexicalTokenizer
{
    private const int MinTokenChars = 2;
    private const int MaxTokenChars = 40;

    public static IReadOnlyList<string> Tokenize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        var tokens = new List<string>();
        var start = -1;
        // The loop runs one past the end so that a token reaching the end of the text is flushed
        // when i equals text.Length.
        for (var i = 0; i <= text.Length; i++)
        {
            var isTokenChar = i < text.Length && (char.IsLetter(text[i]) || char.IsDigit(text[i]));
            if (isTokenChar)
            {
                if (start < 0)
                {
                    start = i;
                }
            }
            else if (start >= 0)
            {
                var length = i - start;
                // Runs outside 2 to 40 characters are dropped rather than truncated, so single
                // letters or digits never become tokens.
                if (length >= MinTokenChars && length <= MaxTokenChars)
                {
                    tokens.Add(text.Substring(start, length).ToLower(CultureInfo.InvariantCulture));
                }

                start = -1;
            }
        }

        return tokens;
    }
}
