namespace Cine.Core.Imaging;

/// <summary>
/// RLE Lossless（PS3.5 Annex G）の 1 コマの復号。
/// 符号は「サンプルごと・上位バイトから」の面（セグメント）に分かれているので、
/// <see cref="JpegLosslessDecoder"/> と同じく画素ごとに成分を並べたサンプル列に組み直す。
/// </summary>
public static class RleDecoder
{
    /// <summary>
    /// RLE の 1 コマを復号し、<paramref name="rows"/> × <paramref name="columns"/> ×
    /// <paramref name="samplesPerPixel"/> のサンプルを (<paramref name="bitsAllocated"/> + 7) / 8 バイトずつ
    /// Little-Endian で、画素ごとに成分を並べて返す（PlanarConfiguration 0 の並び）。
    /// </summary>
    public static byte[] Decode(byte[] frame, int rows, int columns, int samplesPerPixel, int bitsAllocated)
    {
        int bytesPerSample = (bitsAllocated + 7) / 8;
        int segments = samplesPerPixel * bytesPerSample;
        // 先頭 64 バイトはヘッダ: セグメント数と、15 個までのセグメントの開始位置（いずれも uint32 LE）。
        if (frame.Length < 64 || BitConverter.ToUInt32(frame, 0) != segments || segments > 15)
            throw new InvalidDataException($"RLE: セグメント数が合いません（{samplesPerPixel} サンプル × {bytesPerSample} バイトのはず）。");

        int pixels = rows * columns;
        var output = new byte[pixels * segments];
        for (int s = 0; s < segments; s++)
        {
            int pos = (int)BitConverter.ToUInt32(frame, 4 + s * 4);
            int end = s + 1 < segments ? (int)BitConverter.ToUInt32(frame, 8 + s * 4) : frame.Length;
            // セグメント s はサンプル s / bytesPerSample の、上から s % bytesPerSample 番目のバイト。
            int sample = s / bytesPerSample;
            int at = sample * bytesPerSample + bytesPerSample - 1 - s % bytesPerSample;
            int written = 0;
            while (pos < end && written < pixels)
            {
                int n = (sbyte)frame[pos++];
                if (n >= 0)
                {
                    // n + 1 バイトをそのまま写す。
                    for (int k = 0; k <= n && pos < end && written < pixels; k++)
                        output[written++ * segments + at] = frame[pos++];
                }
                else if (n != -128 && pos < end)
                {
                    // 次の 1 バイトを -n + 1 回くり返す。
                    byte value = frame[pos++];
                    for (int k = 0; k <= -n && written < pixels; k++)
                        output[written++ * segments + at] = value;
                }
            }
        }
        return output;
    }
}
