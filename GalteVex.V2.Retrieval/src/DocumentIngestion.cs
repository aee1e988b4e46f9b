using System.Text;
using GalteVex.V2.Core;

namespace GalteVex.V2.Retrieval;

/// <summary>
/// Optional breadcrumb prefixed to a chunk's embedding text so a hit says where it
/// came from. Built from metadata that is already known before chunking.
/// The breadcrumb is NOT part of <see cref="RetrievalChunk.Text"/>; it only takes
/// part in the embedded string.
/// </summary>
public static class RetrievalBreadcrumb
{
	private const int MaxChars = 120;

	/// <summary>
	/// Compose a breadcrumb from the parts that are present, or null when there are
	/// none (caller then embeds the bare chunk text — never a dangling "null:").
	/// </summary>
	public static string? Build(
		string? title = null,
		string? sourceApp = null,
		DateTimeOffset? date = null)
	{
		var sb = new StringBuilder();
		Append(title);
		Append(sourceApp);
		if (date is { } d && d > DateTimeOffset.MinValue)
			Append(d.UtcDateTime.ToString("yyyy-MM-dd"));
		if (sb.Length == 0)
			return null;

		var bc = sb.ToString().ReplaceLineEndings(" ");
		// The cap is applied after joining, so a long title can push the source app and date out
		// of the label.
		return bc.Length > MaxChars ? bc[..MaxChars] : bc;

		void Append(string? part)
		{
			if (string.IsNullOrWhiteSpace(part)) return;
			if (sb.Length > 0) sb.Append(" · ");
			sb.Append(part.Trim());
		}
	}

	/// <summary>Join the breadcrumb and chunk text into the string that gets embedded.</summary>
	public static string Compose(string? breadcrumb, string chunkText)
		=> string.IsNullOrEmpty(breadcrumb) ? chunkText : breadcrumb + "\n" + chunkText;
}

/// <summary>
/// Deterministic, no-model splitter: word-boundary-aware, trimmed, overlap-aware,
/// bounded char-length. Identical input + options always yields identical chunks.
/// </summary>
/// <remarks>
/// <para><b><see cref="ChunkOptions.MaxChars"/> is CHARACTERS, not tokens.</b> The char
/// limit serves as a proxy for a token limit — not an exact token count.</para>
/// </remarks>
public static class TextChunker
{
	/// <summary>Boundary algorithm version. Bump when boundary decisions change.</summary>
	public const int Version = 2;
	public const int DefaultMaxChars = 1000;
	public const int DefaultOverlapChars = 150;

	public static IReadOnlyList<RetrievalChunk> Chunk(string? text, ChunkOptions? options = null)
	{
		var o = (options ?? ChunkOptions.Default).Clamped();
		var result = new List<RetrievalChunk>();
		if (string.IsNullOrWhiteSpace(text))
			return result;

		ReadOnlySpan<char> span = text.AsSpan();
		// A window of MaxChars advances by MaxChars minus OverlapChars, so neighbours share that
		// tail; for example 1000 and 150 give a step of 850. The floor of 1 still makes progress
		// when the overlap reaches the window size.
		int step = Math.Max(1, o.MaxChars - o.OverlapChars);
		int start = 0;
		int ordinal = 0;

		while (start < span.Length)
		{
			int end = Math.Min(start + o.MaxChars, span.Length);

			// Prefer to break at whitespace, as long as it lies past the first quarter of the window.
			if (end < span.Length)
			{
				int soft = end;
				while (soft > start && !char.IsWhiteSpace(span[soft - 1]))
					soft--;
				// A break only counts if it falls past the first quarter of the window, so one
				// long word can't shrink a chunk to a sliver; otherwise the hard cut at MaxChars
				// stands.
				if (soft > start + o.MaxChars / 4)
					end = soft;
			}

			ReadOnlySpan<char> raw = span.Slice(start, end - start);
			int leading = 0;
			while (leading < raw.Length && char.IsWhiteSpace(raw[leading]))
				leading++;
			ReadOnlySpan<char> trimmed = raw.Trim();
			if (trimmed.Length > 0)
				result.Add(new RetrievalChunk(ordinal++, trimmed.ToString(), start + leading));

			if (end >= span.Length)
				break;
			// Clamping to end means a soft break that falls short of the step still restarts at
			// that break, so no text is skipped.
			start = Math.Min(start + step, end);
		}

		return result;
	}
}

internal static class FloatBlob
{
	public static string ToBase64(float[] values)
		=> Convert.ToBase64String(System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan()));

	public static float[] FromBase64(string base64)
	{
		var bytes = Convert.FromBase64String(base64);
		// A trailing partial float is dropped by the integer division, so a byte count that isn't
		// a multiple of four loses its last bytes.
		var values = new float[bytes.Length / sizeof(float)];
		System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes).CopyTo(values);
		return values;
	}
}
