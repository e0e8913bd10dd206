/*
 * Holds presentation timestamps in 100-nanosecond units sorted ascending, together with the sorted
 * positions of the keyframes among them. FromDecodeOrder builds the index from per-sample times
 * and key flags given in decode order. KeyAtOrBefore binary-searches the key positions to find the
 * nearest key at or before a given frame.
 */
namespace Cine.Core.Generic;

public sealed class VideoIndex
{
    public VideoIndex(long[] ptsHns, int[] keyIndices, double durationMs, string source, int duplicateTimes)
    {
        PtsHns = ptsHns;
        KeyIndices = keyIndices;
        DurationMs = durationMs;
        Source = source;
        DuplicateTimes = duplicateTimes;
    }

    public long[] PtsHns { get; }
    public int[] KeyIndices { get; }
    public double DurationMs { get; }
    public string Source { get; }
    public int DuplicateTimes { get; }
    public int FrameCount => PtsHns.Length;

    /// <summary>
    /// Average frame length from the duration, at least 1; for example 1000 ms over 30 frames gives
    /// 333333. With no frames or no positive duration it falls back to the fixed 10,000,000 / 30.
    /// </summary>
    public long FrameHns => FrameCount > 0 && DurationMs > 0
        ? Math.Max(1, (long)(DurationMs * 10000.0 / FrameCount))
        : 10_000_000 / 30;

    public double ElapsedMs(int index) => (PtsHns[index] - PtsHns[0]) / 10000.0;

    /// <summary>
    /// Returns the largest key position at or below index, or -1 when there is none; for example
    /// keys {0, 30, 60} and index 45 give 30. The search depends on KeyIndices being sorted.
    /// </summary>
    public int KeyAtOrBefore(int index)
    {
        int low = 0, high = KeyIndices.Length - 1, found = -1;
        while (low <= high)
        {
            int middle = (low + high) / 2;
            if (KeyIndices[middle] <= index)
            {
                found = KeyIndices[middle];
                low = middle + 1;
            }
            else high = middle - 1;
        }
        return found;
    }

    /// <summary>デコード順のPTS列と keyframe 情報を見て PTS 順の索引にまとめる</summary>
    public static VideoIndex FromDecodeOrder(
        IReadOnlyList<long> decodeOrderPts, IReadOnlyList<bool> isKey, double durationMs, string source)
    {
        int count = decodeOrderPts.Count;
        var order = new int[count];
        for (int k = 0; k < count; k++) order[k] = k;
        // Equal times are ordered by decode index, so samples with the same timestamp keep their
        // decode order.
        Array.Sort(order, (a, b) =>
        {
            int result = decodeOrderPts[a].CompareTo(decodeOrderPts[b]);
            return result != 0 ? result : a.CompareTo(b);
        });
        var ptsHns = new long[count];
        // rank maps each decode index to its position in time order; for example times [0, 2000,
        // 1000] give order [0, 2, 1] and rank [0, 2, 1], so a key on decode sample 1 becomes key
        // position 2.
        var rank = new int[count];
        for (int k = 0; k < count; k++)
        {
            ptsHns[k] = decodeOrderPts[order[k]];
            rank[order[k]] = k;
        }
        var keys = new List<int>();
        for (int k = 0; k < count; k++) if (isKey[k]) keys.Add(rank[k]);
        keys.Sort();
        int duplicates = 0;
        // Counts adjacent equal timestamps after sorting; such frames stay separate and the count
        // is only reported.
        for (int k = 1; k < count; k++) if (ptsHns[k] == ptsHns[k - 1]) duplicates++;
        return new VideoIndex(ptsHns, keys.ToArray(), durationMs, source, duplicates);
    }
}
