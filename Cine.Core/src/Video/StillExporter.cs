/*
 * Writes each frame in a chosen range of a frame source as its own PNG or JPEG file and reports
 * what was written. The export first clamps and checks the range, then plans every file name up
 * front, moving the whole set to a " (n)" marker if any name is already taken. For each frame it
 * masks and crops the image, optionally burns in a watermark, counts it as gray or color, and
 * saves it through the still-image encoder. If anything fails or the token is cancelled, every
 * file this run wrote is deleted and the exception is rethrown.
 */
namespace Cine.Core.Video;

/// <summary>
/// 静止画の書き出し結果（書けたファイル・形式・枚数・合計バイト数・所要時間・白黒とカラーの枚数・保存係の名前）。
/// </summary>
public sealed record StillExportResult(IReadOnlyList<string> Paths, Cine.Core.Imaging.StillImageFormat Format,
    int FileCount, long TotalBytes, TimeSpan Elapsed, int Grayscale, int Color, string EncoderName);

/// <summary>
/// PNG・JPEG の書き出し。
///
///   書き出しの核は <see cref="VideoExporter"/> と同じ
///   （フレーム取得 → 黒塗りと切り取り → 焼き込み → 静止画を 1 枚ずつ書く）。
///   動画と違うのは、出すものが「1 ファイル」ではなく「枚数分のファイル」であること。
/// </summary>
public static class StillExporter
{
    /// <summary>JPEG の「きれい」品質。</summary>
    public const int JpegQualityHigh = 95;

    /// <summary>JPEG の「ふつう」品質。</summary>
    public const int JpegQualityNormal = 85;

    /// <summary>この枚数を超えたら、書き出す前に確認する。超えた分も書き出す。</summary>
    public const int ConfirmAbove = 300;

    /// <summary>1 回の書き出しで作るファイルの上限。超えた分は書かない。</summary>
    public const int MaxFiles = 10000;

    /// <summary>
    /// <see cref="VideoFormat"/> を <see cref="Cine.Core.Imaging.StillImageFormat"/> に直す。
    /// 静止画の形式以外（Mp4・Gif）を渡したら <see cref="ArgumentException"/>。
    /// </summary>
    public static Cine.Core.Imaging.StillImageFormat ToStillFormat(VideoFormat format) => format switch
    {
        VideoFormat.Png => Cine.Core.Imaging.StillImageFormat.Png,
        VideoFormat.Jpeg => Cine.Core.Imaging.StillImageFormat.Jpeg,
        _ => throw new ArgumentException($"静止画の形式ではありません（{format}）。", nameof(format)),
    };

    /// <summary>
    /// この書き出しでのファイル名に使う、フレーム番号の桁数。
    ///
    ///   最後のフレームを基準に決める（「ソースの総フレーム数で揃える」と言うのは
    ///   この値を指す）。100枚なのに3桁（001〜099）で打ち止めになるのを避けるため、下限は4桁。
    /// </summary>
    public static int NumberDigits(int lastFrameNumber) => Math.Max(4, lastFrameNumber.ToString().Length);

    /// <summary>
    /// 出す枚数分のファイル名を、順番どおりに返す。
    ///
    ///   名前の書式は動画と同じ「名前_番号」で、番号は 0 から始まらず 1 から始まる
    ///   （ファイル名にはフレーム番号 (1..) を含める）。
    ///   <paramref name="start"/> / <paramref name="end"/> は 0 始まりの索引（<see cref="ExportOptions"/> のとおり）。
    ///   <c>frame_0001.png</c> → <c>frame_0002.png</c> …の形。
    ///   同じ名前が既にあったら、静止画では番号の後ろに「 (2)」「 (3)」…の印を置く：
    ///     番号が1つ足りないと後で順番や枚数が分からなくなるため、動画の書き出しとは別の決まり。
    /// </summary>
    public static IReadOnlyList<string> PlanNames(string folder, string baseName, int start, int end,
        VideoFormat format, int lastFrameNumber, int suffix = 1)
    {
        // Digits come from the number passed in, not from the range size; Export passes the frame
        // count, so 250 frames gives max(4, 3) = 4 digits.
        var digits = NumberDigits(lastFrameNumber);
        var ext = format.Extension();
        var marker = suffix >= 2 ? $" ({suffix})" : "";

        // The capacity is the range size; if end is more than one below start it goes negative and
        // the List constructor throws, so Export checks the range before calling.
        var names = new List<string>(end - start + 1);
        for (var f = start; f <= end; f++)
        {
            // Index f becomes the one-based number f + 1, so with 4 digits index 0 becomes "0001".
            var number = (f + 1).ToString().PadLeft(digits, '0');
            // For example, base "scan" with suffix 2 gives "scan_0001 (2).png"; with suffix 1 the
            // marker is empty, giving "scan_0001.png".
            names.Add(Path.Combine(folder, $"{baseName}_{number}{marker}.{ext}"));
        }
        return names;
    }

    /// <summary>
    /// 書こうとしている名前が、どれか1つでも既にあったら、別の続き（" (2)" → " (3)"…）にずらす。
    /// 枚数が多いので、上限（<see cref="MaxFiles"/>）に達したら諦める。
    /// </summary>
    public static IReadOnlyList<string> PlanUniqueNames(string folder, string baseName, int start, int end,
        VideoFormat format, int lastFrameNumber)
    {
        // Tries suffixes 1 to 9999. Whenever one planned name already exists, the whole set moves
        // to the next suffix, so every file in a set shares one marker.
        for (var suffix = 1; suffix < MaxFiles; suffix++)
        {
            var names = PlanNames(folder, baseName, start, end, format, lastFrameNumber, suffix);
            if (!names.Any(File.Exists)) return names;
        }
        throw new IOException($"同じ名前のファイルが多すぎます（{baseName}）。");
    }

    /// <summary>
    /// 1 枚ずつ 1 ファイルに書き出す。出力枚数はちょうど
    /// <c>EndFrame-StartFrame+1</c> 枚。
    /// </summary>
    /// <param name="source">入力動画のフレーム供給元。</param>
    /// <param name="folder">書き出し先のフォルダー。無ければ作る。</param>
    /// <param name="baseName">ファイル名の元（縁取りなしの名前）。</param>
    /// <param name="options">書式・範囲・黒塗り・焼き込みの選択。書式は PNG か JPEG。範囲と焼き込みは指定しなければ既定（全範囲・焼き込みあり）。</param>
    /// <param name="encoder">静止画の保存係。指定しなければ既定（StillImageEncoders.Default）。</param>
    /// <exception cref="IOException">同じ名前の続きが尽きた、または書き出し途中に同名のファイルが現れた。</exception>
    /// <exception cref="InvalidOperationException">出そうとしているファイルが <see cref="MaxFiles"/> を超える。</exception>
    /// <exception cref="OperationCanceledException">途中で中止された（<see cref="ExportOptions.Cancellation"/>）。この場合は書けたファイルをすべて消して抜ける。</exception>
    /// <exception cref="ArgumentException">出力の形式が静止画の形式でない、または出力範囲が不正。</exception>
    public static StillExportResult Export(IFrameSource source, string folder, string baseName,
        ExportOptions options, Cine.Core.Imaging.IStillImageEncoder? encoder = null)
    {
        // Start time for the Elapsed value in the result.
        var started = DateTime.UtcNow;
        encoder ??= Cine.Core.Imaging.StillImageEncoders.Default;

        // 範囲を決める（VideoExporter と同じ。EndFrame が無ければ最後まで、超えていれば最後に収める）。
        var format = ToStillFormat(options.Format);
        // A negative StartFrame is treated as 0.
        var first = Math.Max(0, options.StartFrame);
        // Example: 120 frames and no EndFrame give last = 119, and an EndFrame of 500 is also
        // clamped to 119. With 0 frames last becomes -1, which fails the next check.
        var last = Math.Min(options.EndFrame ?? source.FrameCount - 1, source.FrameCount - 1);
        if (last < first)
            throw new ArgumentException($"出力範囲が不正です（{first}〜{last}）。", nameof(options));

        // 多すぎるファイルは書かない。
        if (last - first + 1 > MaxFiles)
            throw new InvalidOperationException(
                $"静止画は1回に {MaxFiles:N0} 枚までです。範囲を付けてください。");

        // Runs only after the range and file-count checks pass, so a rejected request creates no
        // folder.
        Directory.CreateDirectory(folder);

        // ファイル名は書く前から決まっている（欠けがあるかを確かめるには先に全部決める）。
        var names = PlanUniqueNames(folder, baseName, first, last, options.Format, source.FrameCount);
        // Watermarks are cached by cropped size, so each distinct size is built only once.
        var watermarks = new Dictionary<(int Width, int Height), Cine.Core.Imaging.Watermark>();
        var written = new List<string>(names.Count);
        long totalBytes = 0;
        var grayCount = 0;
        var colorCount = 0;
        try
        {
            for (var position = 0; position < names.Count; position++)
            {
                // Cancellation is checked before each frame. A cancel raised here is handled by
                // the catch below, which deletes the files already written.
                options.Cancellation.ThrowIfCancellationRequested();

                var frame = VideoExporter.MaskAndCrop(source.GetFrame(first + position), options.Masks);
                if (options.Watermark)
                {
                    // 縁取り・文字の大きさ・濃さは画像の横幅で決まる。切り取り後の横幅で作る。
                    if (!watermarks.TryGetValue((frame.Width, frame.Height), out var watermark))
                    {
                        watermark = Cine.Core.Imaging.Watermark.Create(frame.Width, frame.Height);
                        watermarks[(frame.Width, frame.Height)] = watermark;
                    }
                    // The watermark is applied before the gray/color check, so that count reflects
                    // the burned-in result.
                    watermark.ApplyTo(frame);
                }

                if (Cine.Core.Imaging.StillImageEncoders.IsGray(frame)) grayCount++; else colorCount++;

                var path = names[position];
                // Names were planned before the loop, so a file that appears later stops the
                // export instead of being overwritten. The other file is not in the written list,
                // so it is not deleted.
                if (File.Exists(path))
                    throw new IOException("同じ名前のファイルが書き出しの途中で作られました。もう一度書き出してください。");
                encoder.Save(frame, path, format, options.JpegQuality);
                written.Add(path);
                // The size is read back from disk after each save to build the byte total.
                totalBytes += new FileInfo(path).Length;

                // Reports how many files are done, from 1 to the total.
                options.FrameProgress?.Report(position + 1);
            }
        }
        catch
        {
            // 中止や失敗のときは、書けたファイルもすべて消して抜ける。
            foreach (var path in written) VideoExporter.DeleteQuietly(path);
            // Rethrows the original exception, such as a cancellation or an IOException,
            // unchanged.
            throw;
        }

        // On success the written list matches the planned names, so FileCount equals the range
        // size.
        return new StillExportResult(written, format, written.Count, totalBytes,
            DateTime.UtcNow - started, grayCount, colorCount, encoder.Name);
    }
}
