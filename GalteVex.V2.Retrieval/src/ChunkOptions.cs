namespace GalteVex.V2.Retrieval;

/// <summary>
/// Word-boundary chunking configuration: largest chunk size in characters,
/// and how much of the previous chunk to overlap with the next so a query
/// straddling a boundary still finds its match.
/// </summary>
public sealed record ChunkOptions(int MaxChars = TextChunker.DefaultMaxChars, int OverlapChars = TextChunker.DefaultOverlapChars)
{
    public const int MinChars = 256;
    public const int MaxAllowedChars = 4000;

    public static readonly ChunkOptions Default = new(TextChunker.DefaultMaxChars, TextChunker.DefaultOverlapChars);

    /// <summary>
    /// Clamps both values into safety bounds. Defensive against a host config
    /// accidentally typing <c>MaxChars: 10000000</c> — we don't want to embed a
    /// 10MB token chunk just because someone fat-fingered a number.
    /// </summary>
    public ChunkOptions Clamped()
    {
        var max = Math.Clamp(MaxChars, MinChars, MaxAllowedChars);
        // Overlap is bounded by half of the already clamped size, and negatives become 0: MaxChars
        // 10000 with OverlapChars 3000 becomes 4000 and 2000.
        var overlap = Math.Clamp(OverlapChars, 0, max / 2);
        return new ChunkOptions(max, overlap);
    }

    /// <summary>
    /// Quick signature used to invalidate caches when chunking parameters change —
    /// `wb2-c1000-150` style.
    /// </summary>
    public string Signature
    {
        get
        {
            var c = Clamped();
            // Built from clamped values, so option sets that clamp alike share a signature:
            // (10000, 150) gives "wb2-c4000-150".
            return $"wb{TextChunker.Version}-c{c.MaxChars}-{c.OverlapChars}";
        }
    }
}
