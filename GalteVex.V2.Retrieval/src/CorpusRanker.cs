namespace GalteVex.V2.Retrieval;

/// <summary>
/// Shared ranking primitive: score a candidate stream, threshold it, and keep only
/// the top-K.
/// </summary>
public static class CorpusRanker
{
	/// <summary>
	/// Stream <paramref name="candidates"/>, discarding any whose score is below
	/// <paramref name="minScore"/>, and return the top <paramref name="topK"/> ordered by
	/// descending score (a negative <paramref name="topK"/> returns all kept candidates).
	/// <paramref name="tieBreak"/> (negative = ranks first, as for
	/// <see cref="Comparison{T}"/>) decides ties BEFORE the stream position, so an
	/// unordered producer still yields a deterministic result; position breaks whatever
	/// remains equal.
	/// </summary>
	public static List<T> Merge<T>(
		IEnumerable<T> candidates,
		Func<T, float> score,
		int topK,
		float minScore = float.NegativeInfinity,
		Comparison<T>? tieBreak = null)
	{
		ArgumentNullException.ThrowIfNull(candidates);
		ArgumentNullException.ThrowIfNull(score);

		// Without a floor every candidate is kept, NaN scores included, since NaN compared with
		// the minimum is always false.
		bool hasFloor = minScore > float.NegativeInfinity;
		var kept = new List<(T Item, float Score, int Pos)>();
		int pos = 0;
		foreach (var item in candidates)
		{
			float s = score(item);
			if (!hasFloor || s >= minScore)
				kept.Add((item, s, pos));
			pos++;
		}

		// List.Sort isn't stable, so the stream position is the last key, and equal scores still
		// come out in a repeatable order.
		kept.Sort((a, b) =>
		{
			// Higher score ranks first.
			int c = b.Score.CompareTo(a.Score);
			if (c != 0) return c;
			if (tieBreak is not null)
			{
				c = tieBreak(a.Item, b.Item);
				if (c != 0) return c;
			}
			return a.Pos.CompareTo(b.Pos);
		});

		// A topK of zero returns an empty list; only a negative value means keep all.
		int take = topK < 0 ? kept.Count : Math.Min(topK, kept.Count);
		var result = new List<T>(take);
		for (int i = 0; i < take; i++)
			result.Add(kept[i].Item);
		return result;
	}
}
