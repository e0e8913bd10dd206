/*
 * Decodes a JPEG Lossless (SOF3) stream into packed little-endian samples, checking it against the
 * image size and sample layout the caller supplies. Decode walks the markers in order, and every
 * segment writes into one shared DecoderState. SOF3 fixes the components and allocates an
 * interleaved ushort buffer, DHT stores DC Huffman tables, DRI sets the restart interval, and each
 * SOS builds a ScanHeader and runs DecodeScan. DecodeScan pulls bits through BitReader, turns them
 * into differences with HuffmanTable, and adds each to a predicted value. SOF3 must come before
 * SOS, and the tables and restart interval must be set before the scan that uses them; at the end
 * Pack undoes the point transform and writes bytes.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Cine.Core.Imaging;

/// <summary>
/// JPEG Lossless（SOF3）の復号。ネイティブの復号器には依存しない。
/// 成分数は Samples per Pixel と一致していなければならない。
/// 対応していないもの・符号が壊れているものは黙って別のものにせず、例外にする。
/// </summary>
public static class JpegLosslessDecoder
{
    /// <summary>
    /// Each constant is the byte that follows FF in a marker.
    /// </summary>
    private const int MarkerSoi = 0xD8;
    private const int MarkerEoi = 0xD9;
    private const int MarkerSos = 0xDA;
    private const int MarkerDht = 0xC4;
    private const int MarkerDri = 0xDD;
    private const int MarkerSof3 = 0xC3;
    private const int MarkerDnl = 0xDC;

    /// <summary>
    /// JPEG Lossless の符号を復号し、サンプル列（Little-Endian）を返す。
    /// 戻り値は <paramref name="rows"/> × <paramref name="columns"/> ×
    /// <paramref name="samplesPerPixel"/> の各サンプルが
    /// (<paramref name="bitsAllocated"/> + 7) / 8 バイトのバイト列。
    /// </summary>
    public static byte[] Decode(
        ReadOnlySpan<byte> jpeg, int rows, int columns,
        int samplesPerPixel, int bitsAllocated)
    {
        if (rows <= 0 || columns <= 0)
            throw new InvalidDataException($"JPEG Lossless: 画像サイズが不正です（rows={rows}, columns={columns}）。");

        // Rounds up to whole bytes: 8 gives 1, 12 or 16 give 2, 17 gives 3 and 0 gives 0, and the
        // last two are rejected.
        var bytesPerSample = (bitsAllocated + 7) / 8;
        if (bytesPerSample is < 1 or > 2)
            throw new NotSupportedException($"JPEG Lossless: Bits Allocated {bitsAllocated} には対応していません。");

        var state = new DecoderState();
        var pos = 0;

        // Any bytes before the first marker are skipped, but that first marker must be SOI.
        pos = SkipToMarker(jpeg, pos);
        if (pos + 1 >= jpeg.Length || jpeg[pos + 1] != MarkerSoi)
            throw new InvalidDataException("JPEG Lossless: 先頭に SOI（FFD8）がありません。");
        pos += 2;

        ushort[]? samples = null;
        var scanDone = false;

        while (true)
        {
            // If no marker is left, the loop ends without EOI; whether a frame and every scan were
            // seen is checked after the loop.
            pos = SkipToMarker(jpeg, pos);
            if (pos + 1 >= jpeg.Length) break;
            var marker = jpeg[pos + 1];
            pos += 2;
            if (marker == MarkerEoi) break;
            // RSTn and TEM have no length field, so there is no segment to read after them.
            if (marker is >= 0xD0 and <= 0xD7) continue;   // 独立マーカ
            if (marker == 0x01) continue;

            if (pos + 2 > jpeg.Length)
                throw new InvalidDataException($"JPEG Lossless: マーカ FF{marker:X2} の長さが読めません。");
            // The big-endian length counts its own two bytes, so a value of 2 means an empty
            // payload and the payload starts at pos + 2.
            var segLength = (jpeg[pos] << 8) | jpeg[pos + 1];
            if (segLength < 2 || pos + segLength > jpeg.Length)
                throw new InvalidDataException($"JPEG Lossless: マーカ FF{marker:X2} の長さが不正です（{segLength}）。");
            var segment = jpeg.Slice(pos + 2, segLength - 2);
            pos += segLength;

            switch (marker)
            {
                case MarkerSof3:
                    ReadFrameHeader(segment, state, rows, columns, samplesPerPixel, bitsAllocated);
                    // Computed in long so the product cannot overflow int, for example 4096 × 4096
                    // × 3 = 50,331,648.
                    var sampleCount = (long)rows * columns * samplesPerPixel;
                    if (sampleCount > 1_073_741_823) // 安全側の上限（巨大割当を防ぐ）
                        throw new InvalidDataException("JPEG Lossless: 画像が大きすぎます。");
                    samples = new ushort[sampleCount];
                    break;

                case MarkerDht:
                    ReadHuffmanTables(segment, state);
                    break;

                case MarkerDri:
                    if (segment.Length < 2)
                        throw new InvalidDataException("JPEG Lossless: DRI の長さが不正です。");
                    // DecodeScan reads this value when it starts, so a DRI affects only the scans
                    // that follow it; 0 turns restart handling off.
                    state.RestartInterval = (segment[0] << 8) | segment[1];
                    break;

                case MarkerSos:
                    if (samples == null)
                        throw new InvalidDataException("JPEG Lossless: SOF3 より前に SOS があります。");
                    var scan = ReadScanHeader(segment, state);
                    // DecodeScan returns the position of the next marker that is not RSTn, so the
                    // loop picks up after the entropy-coded data.
                    pos = DecodeScan(jpeg, pos, state, scan, samples, rows, columns);
                    scanDone = true;
                    break;

                default:
                    // Other SOFn markers are frame types this decoder rejects; C4 is DHT, and C8
                    // and CC are not frame types, so they are skipped like APPn.
                    if (marker is >= 0xC0 and <= 0xCF && marker is not MarkerDht and not 0xC8 and not 0xCC)
                        throw new NotSupportedException(
                            $"JPEG Lossless: この符号化方式（SOF FF{marker:X2}）には対応していません。" +
                            "対応するのは SOF3（FFC3）だけです。");
                    continue; // APPn / COM などは読み飛ばす
            }
        }

        // samples is only set after ReadFrameHeader succeeds, so Components is non-null from here
        // on.
        if (samples == null || !scanDone)
            throw new InvalidDataException("JPEG Lossless: フレームヘッダ（SOF3）またはスキャン（SOS）がありません。");
        foreach (var component in state.Components!)
            if (!component.Decoded)
                throw new InvalidDataException($"JPEG Lossless: 成分 {component.Id} のスキャンがありません。");

        // 点変換で落とした下位ビットは PointTransform ビットの左シフトで元に戻す。
        return Pack(samples, bytesPerSample, state.PointTransform);
    }

    // -----------------------------------------------------------------
    // SOF3 — フレームヘッダ
    // -----------------------------------------------------------------

    private static void ReadFrameHeader(
        ReadOnlySpan<byte> s, DecoderState state,
        int rows, int columns, int samplesPerPixel, int bitsAllocated)
    {
        // Checks the frame header against the caller's values and records the precision and the
        // components. Each component's Index is its position inside an interleaved pixel.
        if (state.Components != null)
            throw new InvalidDataException("JPEG Lossless: SOF3 が2回あります。");
        if (s.Length < 6)
            throw new InvalidDataException("JPEG Lossless: SOF3 が短すぎます。");

        // Layout: precision (1), lines (2), samples per line (2), component count (1), then three
        // bytes per component: id, sampling factors and a quantization table selector that
        // lossless decoding does not use.
        var precision = s[0];
        var jpegRows = (s[1] << 8) | s[2];
        var jpegColumns = (s[3] << 8) | s[4];
        var numComponents = s[5];

        if (precision is < 2 or > 16)
            throw new InvalidDataException($"JPEG Lossless: 精度 {precision} ビットは不正です（2〜16）。");
        if (precision > bitsAllocated)
            throw new InvalidDataException(
                $"JPEG Lossless: 精度 {precision} ビットが Bits Allocated {bitsAllocated} に収まりません。");
        // A height of 0 in the header is accepted, and the caller's rows are used instead.
        if (jpegColumns != columns || (jpegRows != 0 && jpegRows != rows))
            throw new InvalidDataException(
                $"JPEG Lossless: 画像サイズが DICOM と合いません（JPEG {jpegColumns}×{jpegRows} / DICOM {columns}×{rows}）。");
        if (numComponents != samplesPerPixel)
            throw new InvalidDataException(
                $"JPEG Lossless: 成分数が DICOM と合いません（JPEG {numComponents} / Samples per Pixel {samplesPerPixel}）。");
        if (s.Length < 6 + 3 * numComponents)
            throw new InvalidDataException("JPEG Lossless: SOF3 の成分の記述が足りません。");

        var components = new Component[numComponents];
        for (var i = 0; i < numComponents; i++)
        {
            var id = s[6 + 3 * i];
            var sampling = s[7 + 3 * i];
            // Only 1×1 sampling (0x11) is accepted, so one pixel holds exactly one sample of each
            // component.
            if (sampling != 0x11)
                throw new NotSupportedException(
                    $"JPEG Lossless: サンプリング係数 {sampling >> 4}×{sampling & 0xF}（成分 {id}）には対応していません。");
            components[i] = new Component { Id = id, Index = i };
        }

        state.Precision = precision;
        state.Components = components;
    }

    // -----------------------------------------------------------------
    // DHT — ハフマン表
    // -----------------------------------------------------------------

    private static void ReadHuffmanTables(ReadOnlySpan<byte> s, DecoderState state)
    {
        // One DHT segment may hold several tables. Each table is a class/id byte, sixteen counts
        // of codes of length 1 to 16, and then as many values as those counts add up to. AC tables
        // are still parsed so that p moves past them.
        var p = 0;
        while (p < s.Length)
        {
            var tc = s[p++];
            var tableClass = tc >> 4;    // 0 = DC, 1 = AC
            var tableId = tc & 0xF;
            if (p + 16 > s.Length)
                throw new InvalidDataException("JPEG Lossless: DHT が短すぎます。");

            var counts = new byte[17];
            var total = 0;
            for (var i = 1; i <= 16; i++)
            {
                counts[i] = s[p++];
                total += counts[i];
            }
            // For example, counts that add up to 12 must be followed by 12 value bytes.
            if (total > 256 || p + total > s.Length)
                throw new InvalidDataException("JPEG Lossless: DHT の符号の数が不正です。");
            var values = s.Slice(p, total).ToArray();
            p += total;

            // Lossless SOF3 が使うのは DC 表だけ。AC の表（クラス 1）はとばす。
            if (tableClass == 0)
            {
                if (tableId > 3)
                    throw new InvalidDataException($"JPEG Lossless: ハフマン表の番号 {tableId} は不正です。");
                // A later DHT with the same id replaces the earlier table.
                state.DcTables[tableId] = new HuffmanTable(counts, values);
            }
        }
    }

    // -----------------------------------------------------------------
    // SOS — スキャン
    // -----------------------------------------------------------------

    private static ScanHeader ReadScanHeader(ReadOnlySpan<byte> s, DecoderState state)
    {
        // Layout: component count Ns, Ns pairs (component id, table selectors), then Ss, which
        // holds the predictor, Se, and a byte whose low nibble is the point transform, so the
        // segment needs 1 + 2·Ns + 3 bytes.
        if (s.Length < 1)
            throw new InvalidDataException("JPEG Lossless: SOS が短すぎます。");
        var numComponents = s[0];
        if (numComponents < 1 || numComponents > state.Components!.Length || s.Length < 1 + 2 * numComponents + 3)
            throw new InvalidDataException($"JPEG Lossless: SOS の成分数 {numComponents} が不正です。");

        var scanComponents = new Component[numComponents];
        var tables = new HuffmanTable[numComponents];
        for (var i = 0; i < numComponents; i++)
        {
            var id = s[1 + 2 * i];
            var tableId = s[2 + 2 * i] >> 4;
            Component? component = null;
            // Scan components are matched to frame components by id, not by position, so a scan
            // may list them in any order or list only some of them.
            foreach (var candidate in state.Components)
                if (candidate.Id == id) { component = candidate; break; }
            if (component == null)
                throw new InvalidDataException($"JPEG Lossless: SOS に SOF3 に無い成分 {id} があります。");
            if (component.Decoded)
                throw new InvalidDataException($"JPEG Lossless: 成分 {id} のスキャンが2回あります。");
            // The selector is a 4-bit nibble of up to 15, so it is range-checked before it indexes
            // the four-slot table array.
            if (tableId > 3 || state.DcTables[tableId] == null)
                throw new InvalidDataException($"JPEG Lossless: ハフマン表 {tableId} が定義されていません。");
            scanComponents[i] = component;
            tables[i] = state.DcTables[tableId]!;
        }

        var predictor = s[1 + 2 * numComponents];
        var pointTransform = s[3 + 2 * numComponents] & 0xF;
        // Se は Lossless では使わない。

        if (predictor is < 1 or > 7)
            throw new InvalidDataException($"JPEG Lossless: 予測式 {predictor} は不正です（1〜7）。");
        // Keeping the point transform below the precision leaves at least one bit, so the 1 <<
        // (precision − pointTransform − 1) in DecodeScan never gets a negative shift.
        if (pointTransform >= state.Precision)
            throw new InvalidDataException(
                $"JPEG Lossless: 点変換 {pointTransform} が精度 {state.Precision} 以上です。");
        // 点変換は最後にまとめて戻すので、スキャンをまたいで同じでなければならない。
        var first = true;
        // If no component has been decoded yet, this is the first scan, and its point transform
        // sets the value the later scans must match.
        foreach (var component in state.Components!)
            if (component.Decoded) { first = false; break; }
        if (!first && state.PointTransform != pointTransform)
            throw new NotSupportedException(
                "JPEG Lossless: スキャンごとに点変換が違うものには対応していません。");
        state.PointTransform = pointTransform;

        return new ScanHeader
        {
            Components = scanComponents,
            Tables = tables,
            Predictor = predictor,
        };
    }

    // -----------------------------------------------------------------
    // スキャンのデコード — 予測符号化
    // -----------------------------------------------------------------

    private static int DecodeScan(
        ReadOnlySpan<byte> jpeg, int start, DecoderState state, ScanHeader scan,
        ushort[] samples, int rows, int columns)
    {
        // Rebuilds every sample of this scan's components in raster order and writes each one into
        // its interleaved slot. The return value is where the marker loop should carry on.
        var numComponents = state.Components!.Length;
        var scanCount = scan.Components.Length;
        var predictor = scan.Predictor;
        var precision = state.Precision;
        var pointTransform = state.PointTransform;
        // The value predicted for the first pixel, for example precision 12 with no point
        // transform gives 1 << 11 = 2048.
        var baseValue = 1 << (precision - pointTransform - 1); // 起点の画素の予測値
        // Reconstructed values wrap modulo 2^(precision − pointTransform): precision 12 with point
        // transform 2 gives mask 1023, and precision 16 with none gives 0xFFFF.
        var mask = precision - pointTransform >= 16 ? 0xFFFF : (1 << (precision - pointTransform)) - 1;
        var restartInterval = state.RestartInterval;

        // サンプルは成分ごとにインターリーブして格納する（(行 * 列数 + 列) * 数 + 成分）。
        var scanIndex = new int[scanCount];
        // For a scan of only component 1 in a three-component image, scanIndex is {1}, so the
        // writes go to offsets 1, 4, 7 and so on in row 0.
        for (var i = 0; i < scanCount; i++)
            scanIndex[i] = scan.Components[i].Index;
        var reader = new BitReader(jpeg, start);
        var rowStride = columns * numComponents;
        var first = true;          // 次の画素がスキャンの最初の画素（→ 既定値を使う）
        var refRow = 0;            // 左の画素だけで予測する起点行
        var restartLeft = restartInterval;
        var expectedRestart = 0;

        for (var row = 0; row < rows; row++)
        {
            var rowBase = row * rowStride;
            for (var col = 0; col < columns; col++)
            {
                // restartLeft counts the pixels left in the current interval. When it hits 0, the
                // next RSTn is consumed and prediction starts again as if at the start of the
                // scan. With an interval of 100 and 512 columns, the first marker comes before row
                // 0, column 100.
                if (restartInterval > 0)
                {
                    if (restartLeft == 0)
                    {
                        reader.ReadRestartMarker(expectedRestart);
                        expectedRestart = (expectedRestart + 1) & 7;
                        restartLeft = restartInterval;
                        first = true;
                    }
                    restartLeft--;
                }

                // スキャンの最初またはリスタート直後の画素がある行が起点行になる。
                var wasFirst = first;
                // The row that holds the first pixel after the scan start or a restart is
                // predicted only from the left for the rest of that row; the rows after it use the
                // full predictors.
                if (first) { refRow = row; first = false; }

                var colBase = rowBase + col * numComponents;
                for (var i = 0; i < scanCount; i++)
                {
                    var index = colBase + scanIndex[i];

                    int prediction;
                    if (wasFirst)
                    {
                        prediction = baseValue;
                    }
                    else if (row == refRow)
                    {
                        prediction = samples[index - numComponents]; // 起点行 → 左の画素
                    }
                    else if (col == 0)
                    {
                        // The first column of a later row has no left neighbour, so it is
                        // predicted from the sample above.
                        prediction = samples[index - rowStride];     // 左端の画素 → 1行上
                    }
                    else
                    {
                        var ra = samples[index - numComponents];     // 左
                        var rb = samples[index - rowStride];         // 1行上
                        var rc = samples[index - rowStride - numComponents]; // 左上
                        // The predictor numbers follow the lossless selection values; with ra =
                        // 100, rb = 120 and rc = 90, predictor 4 gives 130. The sums are done in
                        // int, so they may go below 0 or above the range, and the mask then wraps
                        // them.
                        prediction = predictor switch
                        {
                            1 => ra,
                            2 => rb,
                            3 => rc,
                            4 => ra + rb - rc,
                            5 => ra + ((rb - rc) >> 1),
                            6 => rb + ((ra - rc) >> 1),
                            _ => (ra + rb) >> 1,
                        };
                    }

                    var diff = DecodeDifference(ref reader, scan.Tables[i]);
                    // Example with precision 8: prediction 250 plus difference 10 gives 260 & 255
                    // = 4, and prediction 2 plus difference −5 gives −3 & 0xFFFF & 255 = 253.
                    samples[index] = (ushort)((prediction + diff) & 0xFFFF & mask);
                }
            }
        }

        // マーカやデータの末尾の先で足した 0 bit を符号として使っていたら、符号が途中で切れている。
        if (reader.ConsumedPastEnd)
            throw new InvalidDataException("JPEG Lossless: 符号が途中で切れています（データ不足）。");

        // Components are marked decoded only after the whole scan succeeds, so a failed scan
        // leaves them unmarked.
        foreach (var component in scan.Components)
            component.Decoded = true;

        // 次のマーカ（リスタートマーカ以外）の位置から続きを読む。
        return reader.PositionAfterScan();
    }

    /// <summary>差分値（Annex H）。</summary>
    private static int DecodeDifference(ref BitReader reader, HuffmanTable table)
    {
        // The Huffman value is the bit length of the difference, and that many raw bits follow it.
        // When the top raw bit is 0 the difference is negative: for length 3, bits 010 (2) give 2
        // − 7 = −5, while 101 gives 5.
        var length = table.Decode(ref reader);
        if (length == 0) return 0;
        if (length == 16) return 32768;     // 大きさ 16 は追加ビットなしで 32768
        if (length > 16)
            throw new InvalidDataException($"JPEG Lossless: 差分の大きさ {length} は不正です。");
        var bits = reader.ReadBits(length);
        if (bits < (1 << (length - 1)))
            bits -= (1 << length) - 1;      // 負の差分に戻す
        return bits;
    }

    /// <summary>
    /// Shifting left by the point transform brings values back to full scale, for example 1023 with
    /// a point transform of 2 becomes 4092. The 1-byte branch keeps only the low 8 bits.
    /// </summary>
    private static byte[] Pack(ushort[] samples, int bytesPerSample, int pointTransform)
    {
        var bytes = new byte[samples.Length * bytesPerSample];
        if (bytesPerSample == 1)
        {
            for (var i = 0; i < samples.Length; i++)
                bytes[i] = (byte)(samples[i] << pointTransform);
        }
        else
        {
            // 2 バイトの Little-Endian。
            for (var i = 0; i < samples.Length; i++)
            {
                // The 2-byte form is written low byte first: 0x0FFC becomes FC 0F.
                var value = (samples[i] << pointTransform) & 0xFFFF;
                bytes[i * 2] = (byte)value;
                bytes[i * 2 + 1] = (byte)(value >> 8);
            }
        }
        return bytes;
    }

    /// <summary>
    /// 現在位置以降の最初のマーカ（FF xx、xx は 00 や FF 以外）を探す。
    /// 見つからねば <paramref name="data"/>.Length を返す。
    /// </summary>
    private static int SkipToMarker(ReadOnlySpan<byte> data, int pos)
    {
        while (pos + 1 < data.Length)
        {
            // FF 00 is a stuffed data byte and FF FF is fill, so neither one counts as a marker.
            if (data[pos] == 0xFF && data[pos + 1] is not 0x00 and not 0xFF)
                return pos;
            pos++;
        }
        return data.Length;
    }

    // -----------------------------------------------------------------
    // 復号器の状態
    // -----------------------------------------------------------------

    private sealed class DecoderState
    {
        /// <summary>
        /// Precision, Components and PointTransform are set by SOF3 and the first SOS; a non-null
        /// Components means the frame header has already been read. DcTables is indexed by the DC
        /// table id.
        /// </summary>
        public int Precision;
        public Component[]? Components;
        public readonly HuffmanTable[] DcTables = new HuffmanTable[4]; // DC 表 0〜3
        public int RestartInterval;
        public int PointTransform;
    }

    private sealed class Component
    {
        public int Id;
        /// <summary>
        /// Index is the component's offset inside one interleaved pixel. Decoded becomes true once
        /// a scan containing this component has completed.
        /// </summary>
        public int Index;
        public bool Decoded;
    }

    private sealed class ScanHeader
    {
        public required Component[] Components;
        public required HuffmanTable[] Tables;
        public int Predictor;
    }

    // -----------------------------------------------------------------
    // ハフマン表
    // -----------------------------------------------------------------

    /// <summary>
    /// 正規ハフマン符号表。9 ビットのルックアップ表（短い符号は表引きだけで終わる）と、
    /// 長さごとの最小・最大符号（長い符号の遅い復号）を持つ。
    /// </summary>
    private sealed class HuffmanTable
    {
        private const int LookupBits = 9;
        /// <summary>
        /// _lookupLength holds 0 for a 9-bit prefix that starts no code of 9 bits or fewer.
        /// _maxCode, _minCode and _valPtr are indexed by code length 1 to 16: the largest code of
        /// that length (−1 if there are none), the first code, and where that length's values start
        /// in _values.
        /// </summary>
        private readonly byte[] _values;
        private readonly byte[] _lookupLength = new byte[1 << LookupBits];
        private readonly byte[] _lookupValue = new byte[1 << LookupBits];
        private readonly int[] _maxCode = new int[18];
        private readonly int[] _valPtr = new int[17];
        private readonly int[] _minCode = new int[17];

        public HuffmanTable(byte[] counts, byte[] values)
        {
            _values = values;

            // 符号の作り方は付録 C の通り（最小符号を 1 づつ増やし、長さが伸びるごとに左へ詰める）。
            var code = 0;
            var k = 0;
            for (var length = 1; length <= 16; length++)
            {
                _valPtr[length] = k;
                _minCode[length] = code;
                var number = counts[length];
                if (number == 0)
                {
                    _maxCode[length] = -1;
                    code <<= 1;
                    continue;
                }

                for (var i = 0; i < number; i++)
                {
                    if (length <= LookupBits)
                    {
                        // この符号で始まる全ビット列に同じ答えを書く（空いた分はすべて一致）。
                        var entries = 1 << (LookupBits - length);
                        // For the 3-bit code 110, baseIndex is 110 << 6 = 384, so the 64 entries
                        // from 384 to 447 all decode to it.
                        var baseIndex = code << (LookupBits - length);
                        for (var fill = 0; fill < entries; fill++)
                        {
                            _lookupLength[baseIndex + fill] = (byte)length;
                            _lookupValue[baseIndex + fill] = values[k];
                        }
                    }
                    code++;
                    k++;
                }
                _maxCode[length] = code - 1;
                // More codes than a length allows makes the table overfull; for example three
                // 1-bit codes leave code = 3 > 2.
                if (code > (1 << length))
                    throw new InvalidDataException("JPEG Lossless: ハフマン表の符号の数が多すぎます。");
                code <<= 1;
            }

            _maxCode[17] = int.MaxValue; // 16 ビットで決まらなかった符号（壊れたデータ）の番兵
        }

        /// <summary>
        /// Returns the next Huffman value and consumes its bits. Codes of up to 9 bits take one
        /// table lookup. Longer codes are tried from 10 bits upward: a prefix at or below that
        /// length's largest code is taken as the code, and its value sits at offset candidate −
        /// _minCode from that length's first value.
        /// </summary>
        public int Decode(ref BitReader reader)
        {
            // 速い経路：9 ビット引き。
            var look = reader.PeekBits(LookupBits);
            var length = _lookupLength[look];
            if (length != 0)
            {
                reader.SkipBits(length);
                return _lookupValue[look];
            }

            // 遅い経路：10 ビット以上の符号。
            var code = reader.PeekBits(16);
            for (var codeLength = LookupBits + 1; codeLength <= 16; codeLength++)
            {
                var candidate = code >> (16 - codeLength);
                if (_maxCode[codeLength] >= 0 && candidate <= _maxCode[codeLength])
                {
                    reader.SkipBits(codeLength);
                    return _values[_valPtr[codeLength] + candidate - _minCode[codeLength]];
                }
            }
            throw new InvalidDataException("JPEG Lossless: ハフマン符号が表にありません（データが壊れています）。");
        }
    }

    // -----------------------------------------------------------------
    // ビットリーダ（スタッフィング FF 00 と、スキャン or リスタートの境の明け渡し）
    // -----------------------------------------------------------------

    /// <summary>
    /// ハフマンビットのストリーム。FF 00 は FF として読み、
    /// マーカやデータの末尾に来たらそれ以上は読まず 0 bit を流し続ける。
    /// </summary>
    private ref struct BitReader
    {
        /// <summary>
        /// _buffer keeps unread bits aligned to the top of the 64-bit word, and _bitCount says how
        /// many of them are valid.
        /// </summary>
        private readonly ReadOnlySpan<byte> _data;
        private int _pos;                 // 次に読むバイトの位置
        private ulong _buffer;
        private int _bitCount;
        /// <summary>バッファに足した「足りない分の bit」。これを超えて使ったら符号が切れている。</summary>
        private int _paddedBits;
        private bool _atMarker;          // マーカまで使い切った（これ以上は 0 bit を流す）

        public BitReader(ReadOnlySpan<byte> data, int start)
        {
            _data = data;
            _pos = start;
            _buffer = 0;
            _bitCount = 0;
            _paddedBits = 0;
            _atMarker = false;
            ConsumedPastEnd = false;
        }

        /// <summary>
        /// 復号中に、マーカやデータの末尾の先で足した 0 bit を
        /// ハフマン符号として使ったかどうか。使っていれば切れた符号なので、
        /// 呼び出し側が例外にする（黙って 0 に落とさない）。
        /// </summary>
        public bool ConsumedPastEnd { get; private set; }

        /// <summary>
        /// Adds one byte at a time while 56 bits or fewer are held, so the shift 64 − 8 − _bitCount
        /// never goes below 0. Once a marker or the end of the data is reached, it adds zero bytes
        /// and counts them in _paddedBits without moving _pos, so _pos stays on the marker's FF.
        /// </summary>
        private void Fill()
        {
            while (_bitCount <= 56)
            {
                int value;
                if (!_atMarker && _pos < _data.Length)
                {
                    value = _data[_pos];
                    if (value == 0xFF)
                    {
                        // An FF that is the last byte has no following byte, so it is treated as a
                        // marker.
                        var next = _pos + 1 < _data.Length ? _data[_pos + 1] : -1;
                        if (next == 0x00)
                        {
                            // Both bytes of FF 00 are consumed, and value keeps 0xFF.
                            _pos += 2;            // スタッフィング：元の FF
                        }
                        else
                        {
                            _atMarker = true;     // マーカ（リスタート or 次のスキャン）
                            value = 0;
                            _paddedBits += 8;
                        }
                    }
                    else
                    {
                        _pos++;
                    }
                }
                else
                {
                    _atMarker = true;
                    value = 0;
                    _paddedBits += 8;
                }
                _buffer |= (ulong)(uint)value << (64 - 8 - _bitCount);
                _bitCount += 8;
            }
        }

        public int PeekBits(int n)
        {
            if (_bitCount < n) Fill();
            // Returns the top n bits without consuming them; callers ask for at most 16.
            return (int)(_buffer >> (64 - n));
        }

        public void SkipBits(int n)
        {
            if (_bitCount < n) Fill();
            _buffer <<= n;
            // The padding sits at the end of the buffer, so having fewer bits left than were
            // padded means some padding was used. For example, with 8 padded bits in a 20-bit
            // buffer, skipping 15 leaves 5 < 8 and sets the flag.
            _bitCount -= n;
            // 足した bit はバッファの末尾にあるので、残りがそれより少なければ
            // 足した bit の一部をハフマン符号として使った印。
            if (_bitCount < _paddedBits)
                ConsumedPastEnd = true;
        }

        public int ReadBits(int n)
        {
            var value = PeekBits(n);
            SkipBits(n);
            return value;
        }

        /// <summary>
        /// リスタートマーカ（FFD0〜FFD7）を読む。バッファに残った bit は捨て、
        /// 現在位置から最初のマーカを探して番号を確かめる。
        /// </summary>
        public void ReadRestartMarker(int expected)
        {
            // バッファに残っているビットは区間末尾の埋め bit なので捨てる。
            _buffer = 0;
            // All buffer state is reset so the next interval starts on a byte boundary with no
            // padding counted.
            _bitCount = 0;
            _paddedBits = 0;
            _atMarker = false;

            // Any entropy bytes not yet loaded between _pos and the marker are skipped by this
            // search.
            var pos = _pos;
            while (pos + 1 < _data.Length && (_data[pos] != 0xFF || _data[pos + 1] is 0x00 or 0xFF))
                pos++;
            if (pos + 1 >= _data.Length)
                throw new InvalidDataException("JPEG Lossless: リスタートマーカ（RST）が見つかりません。");

            var marker = _data[pos + 1];
            if (marker is < 0xD0 or > 0xD7)
                throw new InvalidDataException($"JPEG Lossless: リスタートマーカの位置に FF{marker:X2} があります。");
            if (marker - 0xD0 != expected)
                throw new InvalidDataException(
                    $"JPEG Lossless: リスタートマーカの番号が合いません（RST{marker - 0xD0} / 期待 RST{expected}）。");

            // Reading continues right after RSTn, and the next Fill loads the new interval.
            _pos = pos + 2;
        }

        /// <summary>
        /// スキャンを終えたあと、次に読むバイトの位置から最初のマーカ
        /// （リスタートマーカを除く）を探してその位置を返す。
        /// 見つからなければデータの長さを返す。
        /// </summary>
        public int PositionAfterScan()
        {
            // Stuffing, fill bytes and RSTn are all skipped. Fill stops with _pos on a marker's
            // FF, so usually this returns _pos itself.
            var pos = _pos;
            while (pos + 1 < _data.Length)
            {
                if (_data[pos] == 0xFF && _data[pos + 1] is not 0x00 and not 0xFF)
                {
                    if (_data[pos + 1] is < 0xD0 or > 0xD7)
                        return pos;
                }
                pos++;
            }
            return _data.Length;
        }
    }
}
