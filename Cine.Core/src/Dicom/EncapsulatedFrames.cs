/*
 * Splits the fragments of encapsulated pixel data into one byte array per frame, trying a fixed
 * series of strategies and reporting which one produced the result. Split tries, in order, the
 * Basic Offset Table through SplitByOffsetTable, a one-to-one match of fragments to frames,
 * grouping fragments that start with a JPEG SOI marker, scanning a lone fragment for SOI/EOI pairs
 * through ScanJpegStreams, and finally joining everything into one frame. Concat joins each group
 * and returns a single part unchanged, so result frames may be the input arrays themselves. The
 * offset table path sets no Note, the one-to-one path sets one only when the table is empty, and
 * the other paths always set one.
 */
using System.IO;

namespace Cine.Core.Dicom;

/// <summary>
/// カプセル化（圧縮）ピクセルデータを、1フレームぶんずつに分けて返します。
///
/// カプセル化データは「フラグメント（断片）」の列として保存されており、
/// フレームを境界にして断片を区切るようには作られていません。1フレームを
/// 複数のフラグメントに分ける方式もあるため、そのままでは「何フレーム
/// あるか」が分かりません。まず断片と同数のフレームだと思い込むと
/// あとで必ずつまずくので、ここで正しい対応を作ります。
///
/// 判定の優先順位は次のとおりです。
/// <list type="number">
/// <item><description>
///   Basic Offset Table（先頭の空フラグメント）があれば、それを正とする。
///   各フレームの先頭が、フラグメント列のどこから始まるかが書かれている。
/// </description></item>
/// <item><description>
///   フラグメント数がフレーム数と一致するなら、1フレーム = 1フラグメント。
/// </description></item>
/// <item><description>
///   JPEG なら、先頭マーカ SOI（FF D8）を手がかりに、
///   フラグメント列を走査して区切る。
/// </description></item>
/// <item><description>
///   JPEG が1個のフラグメントに詰められているなら、その中を
///   SOI と EOI（FF D9）の対で区切る。
/// </description></item>
/// <item><description>
///   最後の手段として、全部を1フレームとして返す。
/// </description></item>
/// </list>
///
/// データは一切変更しません。データベースも参照しません。
/// </summary>
public static class EncapsulatedFrames
{
    /// <summary>
    /// 分割の結果です。
    /// </summary>
    /// <param name="Note">
    /// 推定に頼った場合の事情。そうでなければ null。ログに残します。
    /// </param>
    public sealed record Result(
        IReadOnlyList<byte[]> Frames,
        SplitMethod Method,
        string? Note);

    /// <summary>
    /// 分割に使った方法。
    /// </summary>
    public enum SplitMethod
    {
        /// <summary>Basic Offset Table があり、それに従った。</summary>
        OffsetTable,
        /// <summary>フラグメント数がフレーム数と同じだった。</summary>
        OneFragmentPerFrame,
        /// <summary>JPEG の先頭マーカで区切った。</summary>
        JpegSoiMarker,
        /// <summary>1個に詰められたフラグメント内を走査して区切った。</summary>
        SingleFragmentScan,
        /// <summary>区切りが分からず、全体を1フレームとして返した。</summary>
        AllInOne,
    }

    /// <summary>
    /// カプセル化データを、期待するフレーム数に従って分けます。
    /// </summary>
    /// <param name="fragments">
    /// フラグメントの列（先頭のタグと長さを剥がしたもの）。
    /// 空であってはなりません（カプセル化データは必ず1つは持つ）。
    /// </param>
    /// <param name="offsetTable">
    /// Basic Offset Table。空配列なら無いものとして扱う。
    /// 各値は、先頭フラグメントの項目ヘッダから数えたバイト数（仕様どおり）。
    /// </param>
    /// <param name="expectedFrameCount">画像のフレーム数。</param>
    /// <param name="isJpeg">圧縮方式が JPEG 系かどうか。</param>
    public static Result Split(
        IReadOnlyList<byte[]> fragments,
        IReadOnlyList<uint> offsetTable,
        int expectedFrameCount,
        bool isJpeg)
    {
        // Every later step relies on at least one fragment being present.
        if (fragments.Count == 0)
            throw new InvalidDataException("圧縮されたピクセルデータにフラグメントがありません。");

        // ---- 1. Basic Offset Table に従う（最も確実） -----------------
        if (offsetTable.Count >= 2
            && offsetTable.Count == expectedFrameCount
            && offsetTable[0] == 0)
        {
            // Used only when the table has at least two entries, one per frame, starting at 0, so
            // single-frame images skip it. A null from SplitByOffsetTable falls through to the
            // later steps instead of failing.
            var split = SplitByOffsetTable(fragments, offsetTable);
            if (split != null)
                return new Result(split, SplitMethod.OffsetTable, Note: null);
        }

        // ---- 2. フラグメント数がフレーム数と一致 ----------------------
        if (fragments.Count == expectedFrameCount)
        {
            // The input list itself becomes the frame list. A Note is added only when the table
            // was empty; a non-empty table that did not fit leaves none.
            return new Result(
                fragments,
                SplitMethod.OneFragmentPerFrame,
                Note: offsetTable.Count == 0
                    ? "Basic Offset Table が空のため、フラグメント数から推定しました。"
                    : null);
        }

        // ---- 3. JPEG なら SOI マーカで区切る --------------------------
        if (isJpeg && fragments.Count > 1)
        {
            // Fragments are grouped from one SOI-led fragment up to the next: for fragments
            // starting FF D8, other, FF D8, other, the result is two frames of two fragments each.
            // A first fragment without SOI simply starts the first group.
            var byFrame = new List<byte[]>();
            var current = new List<byte[]>();
            foreach (var f in fragments)
            {
                // 新しいフレームの先頭（SOI）が来たら、ここまでで1フレーム。
                if (f.Length >= 2 && f[0] == 0xFF && f[1] == 0xD8 && current.Count > 0)
                {
                    byFrame.Add(Concat(current));
                    current.Clear();
                }
                current.Add(f);
            }
            if (current.Count > 0)
                byFrame.Add(Concat(current));

            // byFrame is never empty here because at least two fragments were grouped, so for
            // multi-fragment JPEG this step returns even when its count differs from
            // expectedFrameCount.
            if (byFrame.Count > 0)
            {
                return new Result(
                    byFrame,
                    SplitMethod.JpegSoiMarker,
                    Note: $"Basic Offset Table が使えないため、JPEG の SOI マーカで {byFrame.Count} フレームに分割しました。");
            }
        }

        // ---- 4. 1個に詰められているなら、中を走査する ----------------
        if (isJpeg && fragments.Count == 1 && expectedFrameCount > 1)
        {
            // Reached only for a single-fragment JPEG with more than one expected frame; a scan
            // that finds just one stream falls through to the last step.
            var scanned = ScanJpegStreams(fragments[0]);
            if (scanned.Count > 1)
            {
                return new Result(
                    scanned,
                    SplitMethod.SingleFragmentScan,
                    Note: $"1つのフラグメント内を走査して {scanned.Count} フレームに分割しました。");
            }
        }

        // ---- 5. 諦める。先頭から末尾まで、断片をつなげて1フレーム ----
        return new Result(
            new[] { Concat(fragments) },
            SplitMethod.AllInOne,
            Note: $"フレームの区切りを判定できませんでした（フラグメント {fragments.Count} / 期待フレーム {expectedFrameCount}）。");
    }

    // ------------------------------------------------------------------
    // Basic Offset Table による分割
    // ------------------------------------------------------------------

    /// <summary>
    /// Offset Table に記された位置どおりに、フラグメントを分けます。
    /// 対応がつかなければ null（他の方法に進む）。
    /// </summary>
    private static List<byte[]>? SplitByOffsetTable(
        IReadOnlyList<byte[]> fragments,
        IReadOnlyList<uint> offsetTable)
    {
        // 各フラグメントの、先頭フラグメントから数えたバイト位置を求める。
        // フラグメント項目は 8 バイトのヘッダ（タグ4・長さ4）を持つ。
        var positions = new uint[fragments.Count];
        // Each fragment item's position counts its 8-byte header plus its data: lengths 100, 50
        // and 200 give positions 0, 108 and 166.
        uint pos = 0;
        for (int i = 0; i < fragments.Count; i++)
        {
            positions[i] = pos;
            pos += (uint)(8 + fragments[i].Length);
        }

        var result = new List<byte[]>(offsetTable.Count);
        // With those positions, a table of 0 and 166 yields frame 0 from fragments 0 and 1, and
        // frame 1 from fragment 2.
        for (int f = 0; f < offsetTable.Count; f++)
        {
            // Offset Table の値は、どれかのフラグメントの先頭位置と
            // 一致しなければならない。一致しないなら諦める。
            int start = Array.IndexOf(positions, offsetTable[f]);
            if (start < 0)
                return null;

            // The last frame runs to the end of the fragment list; every other frame ends where
            // the fragment of the next table entry starts.
            int end = f + 1 < offsetTable.Count
                ? Array.IndexOf(positions, offsetTable[f + 1])
                : fragments.Count;
            // If the next entry matches no fragment start, or its fragment does not come after the
            // current one, the whole table is rejected.
            if (end < 0 || end <= start)
                return null;

            var frame = new List<byte[]>(end - start);
            for (int i = start; i < end; i++)
                frame.Add(fragments[i]);
            result.Add(Concat(frame));
        }
        return result;
    }

    // ------------------------------------------------------------------
    // JPEG の走査
    // ------------------------------------------------------------------

    /// <summary>
    /// 連結された JPEG のストリームを、SOI（FF D8）と EOI（FF D9）の対で
    /// 区切って分けます。区切りが見つからないデータには対応しません
    /// （呼び出し側が AllInOne にします）。
    /// </summary>
    private static List<byte[]> ScanJpegStreams(byte[] data)
    {
        var streams = new List<byte[]>();

        int i = 0;
        // The loop stops one byte early so data[i + 1] is always in range; bytes before the first
        // SOI and between an EOI and the next SOI are skipped.
        while (i < data.Length - 1)
        {
            // 次の SOI を探す。JPEG ストリームの中には 0xFF で始まる
            // マーカが無数に出てくるので、必ず 0xD8 まで確認する。
            if (!(data[i] == 0xFF && data[i + 1] == 0xD8))
            {
                i++;
                continue;
            }

            // 対応する EOI を探す。
            int start = i;
            // The EOI search starts after the two SOI bytes.
            int j = i + 2;
            while (j < data.Length - 1)
            {
                if (data[j] == 0xFF && data[j + 1] == 0xD9)
                    break;
                j++;
            }

            // If no EOI is found, the rest of the data from this SOI is kept as one last stream
            // and scanning stops.
            if (j >= data.Length - 1)
            {
                // EOI が無い（壊れたデータ）。残りを丸ごと1つとして返す。
                streams.Add(data[start..]);
                break;
            }

            // end includes both EOI bytes, and the range slice copies them into a new array; e.g.
            // an SOI at 0 and an EOI at 98 give a 100-byte stream, and scanning resumes at 100.
            int end = j + 2;
            streams.Add(data[start..end]);
            i = end;
        }

        return streams;
    }

    private static byte[] Concat(IReadOnlyList<byte[]> parts)
    {
        // A single part is returned as is, without a copy, so the caller may share the array with
        // the input fragments.
        if (parts.Count == 1)
            return parts[0];

        int total = 0;
        foreach (var p in parts)
            total += p.Length;

        var result = new byte[total];
        int offset = 0;
        foreach (var p in parts)
        {
            Buffer.BlockCopy(p, 0, result, offset, p.Length);
            offset += p.Length;
        }
        return result;
    }
}
