/*
 * Turns a decoded series into an MP4 or GIF by giving Mp4Writer or GifWriter a per-frame callback,
 * so each frame is fetched, masked, cropped, resized and watermarked only when the writer asks for
 * it. Export handles one series, ExportJoined plays several series one after another using the
 * frame plan from PlanJoin, and ExportSideBySide composes two series using the plan from
 * SideBySide.Plan. Each entry point reads a first frame to fix the output width and height, then
 * throws if any later frame ends up a different size. Any exception deletes the partial output
 * file and is rethrown. The class also builds output file names and shares MaskAndCrop with
 * still-image and preview code.
 */
using Cine.Core.Imaging;

namespace Cine.Core.Video;

/// <summary>1 シリーズを動画へ書き出すパイプライン。フレームを取得しながら、そのつど 8bit へ変換して渡していくので、
/// 全フレームを同時に持たない（GIF/MP4 は元のビット深度の情報を使わないので）。静止画はパイプラインにかけず、別の関数で 1 枚ずつ書く。</summary>
public static class VideoExporter
{
    /// <summary>
    /// All three exporters throw this when a later frame's prepared size differs from the size
    /// fixed by the first frame.
    /// </summary>
    public const string MixedSizeMessage = "大きさの違う画像が入っているため、動画にはできません。静止画（PNG／JPEG）になら変換できます。";

    /// <summary>つなぐ・左右に並べる書き出しのエラー文。{0} に、入力ごとの大きさを並べた文が入る。</summary>
    public const string JoinSizeMessageFormat = "大きさの違うシリーズは1本につなげません（{0}）。同じ大きさのシリーズだけを選ぶか、1本ずつ変換してください。";

    /// <summary>GIF で正確に表せる秒速の上限（間隔は 1/100 秒単位）。</summary>
    private const double GifMaxFps = 50.0;

    // ========== 書き出し本体 ==========

    /// <summary>指定した形式で <paramref name="outputPath"/> に書き出す（拡張子は呼び出し側が決める。MP4 は穴を埋めてから）。</summary>
    public static ExportResult Export(IFrameSource source, string outputPath, ExportOptions options)
    {
        // The clock starts before validation, so the elapsed time in the result covers planning,
        // preparation and writing.
        var started = DateTime.UtcNow;
        if (options.Format.IsStill())
        {
            throw new ArgumentException("静止画は StillExporter で書き出します。", nameof(options));
        }

        // Example: with FrameCount 100, StartFrame -5 and EndFrame null, the range becomes 0..99,
        // which is 100 frames. EndFrame 200 is clamped to 99. A source with zero frames gives end
        // -1, which is below start 0, so that case throws below.
        int start = Math.Max(0, options.StartFrame);
        int end = Math.Min(options.EndFrame ?? source.FrameCount - 1, source.FrameCount - 1);
        if (end < start)
        {
            throw new ArgumentException($"出力範囲が不正です（{start}〜{end}）。", nameof(options));
        }

        int frameCount = end - start + 1;
        double sourceFps = source.Rate.Fps;
        double outputFps = options.Speed.ResolveFps(sourceFps);   // 動画そのものの表示速度
        bool forMp4 = options.Format == VideoFormat.Mp4;

        // The first frame is prepared up front only to fix width and height for the whole file and
        // to size the watermark. When the writer later asks for index 0, FrameAt reads and
        // prepares this frame again.
        PixelFrame first = Prepare(source.GetFrame(start), options, forMp4);
        int width = first.Width;
        int height = first.Height;
        Watermark? watermark = options.Watermark ? Watermark.Create(width, height) : null;

        string? note = null;
        int? gifColors = null;
        try
        {
            switch (options.Format)
            {
                case VideoFormat.Mp4:
                    // The availability check sits inside the try, so a failure here also passes
                    // through the delete-and-rethrow path.
                    if (!Mp4Writer.IsAvailable(out string? why))
                    {
                        throw new NotSupportedException(why ?? "この環境では MP4 を作成できません。GIF をお試しください。");
                    }
                    // The writer asks for 0-based output indices. Adding start maps each one back
                    // to a source frame, and only the BGRA bytes are handed over.
                    Mp4Writer.Write(outputPath, width, height, outputFps, Mp4Writer.BitrateFor(options.Quality),
                        frameCount, i => FrameAt(start + i).Bgra);
                    break;

                case VideoFormat.Gif:
                    // GIF frame delays are whole hundredths of a second, so anything above 50 fps
                    // cannot be kept. For example, 60 fps only adds this note. The writer still
                    // receives 60, and the result still reports 60.
                    if (outputFps > GifMaxFps)
                    {
                        note = $"GIF は 1/100 秒単位でしか間隔を指定できないため、{outputFps:0.#} fps は約 {GifMaxFps:0} fps として書き出されます。"
                            + "正確な速度が必要な場合は MP4 をお使いください。";
                    }
                    gifColors = GifWriter.Write(outputPath, frameCount, i => FrameAt(start + i),
                        new GifWriter.Options(FramesPerSecond: outputFps));
                    break;

                default:
                    throw new NotSupportedException($"未対応の出力形式です（{options.Format}）。");
            }
        }
        catch
        {
            // This runs on every failure, including cancellation and size mismatches raised from
            // inside the writer callback. DeleteQuietly does nothing if the file was never
            // created.
            DeleteQuietly(outputPath);
            throw;
        }

        // The size is read from disk only after the writer returns, so it reflects the finished
        // file.
        long size = new FileInfo(outputPath).Length;
        return new ExportResult(outputPath, options.Format, width, height, frameCount, outputFps, size,
            DateTime.UtcNow - started, options.Speed.Describe(sourceFps), gifColors, note);

        // ----- ローカル関数 -----

        PixelFrame FrameAt(int index)
        {
            // Cancellation is checked once per frame. It raises inside the writer's loop and is
            // then handled by the catch that deletes the file.
            options.Cancellation.ThrowIfCancellationRequested();
            PixelFrame prepared = Prepare(source.GetFrame(index), options, forMp4);
            // This catches a series whose images change size partway through. Such a series is
            // rejected rather than scaled to fit.
            if (prepared.Width != width || prepared.Height != height)
            {
                throw new InvalidOperationException(MixedSizeMessage);
            }
            watermark?.ApplyTo(prepared);
            // Progress counts frames done relative to the range. Example: with start 10, source
            // index 10 reports 1.
            options.FrameProgress?.Report(index - start + 1);
            return prepared;
        }
    }

    /// <summary>マスク→（大きさ指定があれば）リサイズ→MP4 のときは穴を埋める、の順。</summary>
    private static PixelFrame Prepare(PixelFrame frame, ExportOptions options, bool forMp4)
    {
        // Masking and cropping come first, so TargetWidth applies to the cropped picture.
        // CropToEven runs last, so it adjusts whatever size the resize produced.
        frame = MaskAndCrop(frame, options.Masks);
        if (options.TargetWidth is { } width)
        {
            frame = WicImaging.Resize(frame, width);
        }
        if (forMp4)
        {
            frame = WicImaging.CropToEven(frame);
        }
        return frame;
    }

    /// <summary>黒い覆いを差して、切り抜く。静止画もつなぐ・左右書きもパイプラインも、ここを通る。</summary>
    internal static PixelFrame MaskAndCrop(PixelFrame frame, MaskSet? masks)
    {
        // The return value of MaskApplier.Apply is not used, so the masks are drawn into the frame
        // passed in, and this happens before cropping.
        if (masks is not null && masks.HasAny)
        {
            MaskApplier.Apply(frame, masks);
        }
        if (masks is not null && masks.HasCrop)
        {
            frame = FrameCropper.Crop(frame, masks.Crop!);
        }
        return frame;
    }

    // ========== ファイル名 ==========

    /// <summary><c>{Patient}_{StudyDate}_S{SeriesNumber}.{拡張子}</c>。名前に使えない文字は消す。</summary>
    public static string BuildFileName(string? patientId, string? studyDate, int? seriesNumber, VideoFormat format,
        int anonymousIndex = 1)
    {
        // The extension comes from the format, so callers must not add one themselves.
        return BuildBaseName(patientId, studyDate, seriesNumber, anonymousIndex) + "." + format.Extension();
    }

    /// <summary>拡張子を付けない前半（つなぐ・左右に並べる書き出しのファイル名を作るのに使う）。</summary>
    public static string BuildBaseName(string? patientId, string? studyDate, int? seriesNumber, int anonymousIndex = 1)
    {
        // Missing values fall back to placeholders. Example: patientId "A B", no study date,
        // series 7 and anonymousIndex 1 give "A_B_00000000_S7". With no patientId the name starts
        // "case001"; D3 pads to three digits, so index 12 gives "case012" and 1234 gives
        // "case1234".
        string patient = string.IsNullOrWhiteSpace(patientId) ? $"case{anonymousIndex:D3}" : Sanitize(patientId);
        string date = string.IsNullOrWhiteSpace(studyDate) ? "00000000" : Sanitize(studyDate);
        string series = seriesNumber is { } n ? $"S{n}" : "S0";
        return $"{patient}_{date}_{series}";
    }

    /// <summary>同名のファイルがあれば <c>name (2).gif</c> の形に。</summary>
    public static string EnsureUniquePath(string path)
    {
        // If no file exists at the path, it is returned unchanged.
        if (!File.Exists(path))
        {
            return path;
        }
        string directory = Path.GetDirectoryName(path)!;
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // Suffixes run from 2 to 9999. Example: if "a.gif" and "a (2).gif" both exist, the result
        // is "a (3).gif". A bare file name has no directory part, so the candidate is used as is.
        for (int i = 2; i < 10_000; i++)
        {
            string candidate = $"{stem} ({i}){ext}";
            string full = string.IsNullOrEmpty(directory) ? candidate : Path.Combine(directory, candidate);
            if (!File.Exists(full))
            {
                return full;
            }
        }
        throw new IOException($"同じ名前のファイルが多すぎます（{stem}{ext}）。");
    }

    /// <summary>失敗した書き出しの残骸を消す（消せなくても無視する）。</summary>
    internal static void DeleteQuietly(string path)
    {
        // Every exception is swallowed. The callers run this inside their catch blocks before
        // "throw;", so the original export error is the one that reaches the caller.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Trims the value, then replaces each invalid file-name character and each space with '_',
    /// keeping the length. Example: "  A/B C " becomes "A_B_C".
    /// </summary>
    private static string Sanitize(string value)
    {
        char[] chars = value.Trim().ToCharArray();
        char[] invalid = Path.GetInvalidFileNameChars();
        for (int i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == ' ')
            {
                chars[i] = '_';
            }
        }
        return new string(chars);
    }
    // ========== つなぐ（複数のシリーズを 1 本の動画にする）==========

    /// <summary>複数のシリーズを、同じ長さで 1 本につないで書き出す。</summary>
    /// <param name="parts">シリーズごとの「元の長さ（コマ数）」と「そのシリーズの秒速（fps）」。</param>
    /// <returns>
    /// 各コマが「どの入力の何コマ目を出すか」（0 始まり。元のフレーム番号ではない）と、
    /// 出力の秒速（入力のうち最も速いもの）、入力ごとの出力コマ数。
    /// 入力の秒速が出力より遅いときは、同じ入力のコマを時間で持つ。
    /// </returns>
    public static JoinPlan PlanJoin(IReadOnlyList<(int Frames, double Fps)> parts)
    {
        // Each input keeps its own fps, and the output runs at the fastest one. Slower inputs get
        // more output frames, and each of their frames is repeated to fill them.
        if (parts.Count == 0)
        {
            throw new ArgumentException("つなぐシリーズがありません。", nameof(parts));
        }

        // Because the output fps is the maximum, outputFps / fps is at least 1 for every input.
        // Equal rates map frame k straight to k.
        double outputFps = parts.Max(p => p.Fps);
        var frames = new List<(int Part, int Frame)>();
        var counts = new List<int>();
        for (int p = 0; p < parts.Count; p++)
        {
            (int n, double fps) = parts[p];
            if (n <= 0)
            {
                throw new ArgumentException($"{p + 1} 本目のコマ数が 0 です。", nameof(parts));
            }
            // Example: inputs (10 frames, 15 fps) and (20 frames, 30 fps) give an output of 30
            // fps. The first input gets round(10·30/15) = 20 output frames, and the second gets
            // 20. Max(1, …) keeps at least one output frame for each input.
            int outputs = Math.Max(1, (int)Math.Round(n * outputFps / fps, MidpointRounding.AwayFromZero));
            for (int k = 0; k < outputs; k++)
            {
                // 出力の k コマ目の、入力での位置（秒）→ 入力の何コマ目か。四捨五入ではなく切り捨てて持つ
                int frame = Math.Min(n - 1, (int)Math.Floor(k * fps / outputFps + 1e-9));
                frames.Add((p, frame));
            }
            counts.Add(outputs);
        }
        // The Frames entries hold offsets into each input's selected range, not source frame
        // numbers. ExportJoined adds the range start itself.
        return new JoinPlan(outputFps, frames, counts, parts.Select(p => p.Fps).ToList());
    }

    /// <summary>つないだ動画（MP4／GIF）を書き出す。戻り値の <see cref="ExportResult.FrameCount"/> はつないだあとのコマ数。</summary>
    public static ExportResult ExportJoined(IReadOnlyList<JoinPart> parts, string outputPath, ExportOptions options)
    {
        var started = DateTime.UtcNow;
        if (options.Format.IsStill())
        {
            throw new ArgumentException("静止画はつなげません。", nameof(options));
        }
        // With fewer than two inputs this throws, and the caller is expected to use Export
        // instead.
        if (parts.Count < 2)
        {
            throw new ArgumentException("つなぐには 2 本以上が要ります。", nameof(parts));
        }

        bool forMp4 = options.Format == VideoFormat.Mp4;
        var ranges = new List<(int Start, int End)>();
        var lengths = new List<(int Frames, double Fps)>();
        foreach (JoinPart part in parts)
        {
            int maxIndex = part.Source.FrameCount - 1;
            // The start is clamped into the valid frame range, but the end is only clamped from
            // above. Example: with FrameCount 50, StartFrame 60 and EndFrame null, s and e are
            // both 49, giving one frame. A source with no frames gives s 0 and e -1, which throws.
            int s = Math.Clamp(part.StartFrame, 0, Math.Max(0, maxIndex));
            int e = Math.Min(part.EndFrame ?? maxIndex, maxIndex);
            if (e < s)
            {
                throw new ArgumentException($"出力範囲が不正です（{s}〜{e}）。", nameof(parts));
            }
            ranges.Add((s, e));
            // Speed is resolved against each part's own rate, so PlanJoin's maximum is taken over
            // the resolved rates.
            lengths.Add((e - s + 1, options.Speed.ResolveFps(part.Source.Rate.Fps)));
        }

        JoinPlan plan = PlanJoin(lengths);

        // 入力ごとに、最初に出すコマを覆い・切り抜き・穴埋めまで済ませて大きさを確かめる。
        var sizes = new List<(int Width, int Height)>();
        // Every input is sampled before the writer opens, so a size mismatch is reported once,
        // listing every size, instead of failing partway through the file. "options with" copies
        // the options and swaps in this part's masks, while resize and the MP4 step still come
        // from the shared options.
        for (int i = 0; i < parts.Count; i++)
        {
            options.Cancellation.ThrowIfCancellationRequested();
            PixelFrame sample = Prepare(
                parts[i].Source.GetFrame(ranges[i].Start),
                options with { Masks = parts[i].Masks }, forMp4);
            sizes.Add((sample.Width, sample.Height));
        }
        // Example: inputs of 512×512 and 256×256 produce the list "1 本目 512×512 / 2 本目 256×256".
        if (sizes.Distinct().Count() > 1)
        {
            string list = string.Join(" / ", sizes.Select((s, i) => $"{i + 1} 本目 {s.Width}×{s.Height}"));
            throw new InvalidOperationException(string.Format(JoinSizeMessageFormat, list));
        }

        int width = sizes[0].Width;
        int height = sizes[0].Height;
        int frameCount = plan.Frames.Count;
        Watermark? watermark = options.Watermark ? Watermark.Create(width, height) : null;
        string? note = null;

        // 直前のコマと同じ入力の同じ時間は、引き直しを省く
        (int Part, int Frame) cachedKey = (-1, -1);
        byte[]? cached = null;
        int? gifColors = null;
        PixelFrame FrameAt(int k)
        {
            options.Cancellation.ThrowIfCancellationRequested();
            (int part, int frame) = plan.Frames[k];
            int originalIndex = ranges[part].Start + frame;
            if (cachedKey.Part != part || cachedKey.Frame != originalIndex || cached is null)
            {
                // Each part is prepared with its own masks, the same way as during the size
                // sampling above. That way the first output frame, and each later one, matches the
                // checked size.
                PixelFrame read = Prepare(parts[part].Source.GetFrame(originalIndex), options with { Masks = parts[part].Masks }, forMp4);
                if (read.Width != width || read.Height != height)
                {
                    throw new InvalidOperationException(MixedSizeMessage);
                }
                cached = read.Bgra;
                cachedKey = (part, originalIndex);
            }
            // 透かしを焼き込むので、取っておいた画素を書き換えないようにコマごとに複製する
            var prepared = new PixelFrame(width, height, (byte[])cached.Clone());
            watermark?.ApplyTo(prepared);
            // Progress counts joined output frames, so it ends at plan.Frames.Count rather than at
            // any single input's length.
            options.FrameProgress?.Report(k + 1);
            return prepared;
        }

        try
        {
            switch (options.Format)
            {
                case VideoFormat.Mp4:
                    if (!Mp4Writer.IsAvailable(out string? why))
                    {
                        throw new NotSupportedException(why ?? "この環境では MP4 を作成できません。GIF をお試しください。");
                    }
                    Mp4Writer.Write(outputPath, width, height, plan.Fps, Mp4Writer.BitrateFor(options.Quality),
                        frameCount, i => FrameAt(i).Bgra);
                    break;

                case VideoFormat.Gif:
                    if (plan.Fps > GifMaxFps)
                    {
                        note = $"GIF は 1/100 秒単位でしか間隔を指定できないため、{plan.Fps:0.#} fps は約 {GifMaxFps:0} fps として書き出されます。"
                            + "正確な速度が必要な場合は MP4 をお使いください。";
                    }
                    // GifWriter takes whole PixelFrames, so FrameAt is passed directly. The MP4
                    // writer takes only the BGRA bytes.
                    gifColors = GifWriter.Write(outputPath, frameCount, FrameAt, new GifWriter.Options(FramesPerSecond: plan.Fps));
                    break;

                default:
                    throw new NotSupportedException($"未対応の出力形式です（{options.Format}）。");
            }
        }
        catch
        {
            DeleteQuietly(outputPath);
            throw;
        }

        long size = new FileInfo(outputPath).Length;
        return new ExportResult(outputPath, options.Format, width, height, frameCount, plan.Fps, size,
            DateTime.UtcNow - started, DescribeJoinSpeed(options.Speed, plan), gifColors, note);
    }

    /// <summary>つないだ動画のファイル名：<c>{先頭の名前}_join{本数}.{拡張子}</c>。</summary>
    public static string BuildJoinedFileName(string firstBaseName, int count, VideoFormat format)
        => $"{firstBaseName}_join{count}.{format.Extension()}";

    /// <summary>ログ用：出力の秒速の決め方。</summary>
    public static string DescribeJoinSpeed(PlaybackSpeed speed, JoinPlan plan)
    {
        // An explicit fps takes priority over the factor in the description. This only affects the
        // log text; the plan already holds the resolved fps.
        if (speed.ExplicitFps is not null)
        {
            return $"{plan.Fps:0.##} fps（直接指定）";
        }
        // The length multiplier is 1 / Factor. Example: Factor 2 reads "元の長さの 0.5 倍", and Factor
        // 0.5 reads "元の長さの 2 倍".
        string basis = speed.Factor == 1.0
            ? "元の長さのまま"
            : $"元の長さの {(1.0 / speed.Factor):0.##} 倍";
        return $"{basis}（{plan.Fps:0.#} fps で書き出し）";
    }

    // ========== 左右に並べて 1 本の動画にする ==========

    /// <summary>2 つのシリーズを左右に並べて書き出す。MP4 では横幅が 3840 を超える分を縮める。</summary>
    public static ExportResult ExportSideBySide(SideBySidePart left, SideBySidePart right,
        SideBySideStep step, SideBySideEnd end, string outputPath, ExportOptions options)
    {
        var started = DateTime.UtcNow;
        if (options.Format.IsStill())
        {
            throw new ArgumentException("静止画は左右に並べられません。", nameof(options));
        }

        bool forMp4 = options.Format == VideoFormat.Mp4;
        // The plan supplies pairs of left and right source frame indices, plus the output fps, and
        // controls the frame count of the output.
        SideBySidePlan plan = SideBySide.Plan(left.Input, right.Input, step, end, options.Speed);
        int frameCount = plan.Frames.Count;
        // This is checked before any frame is read, so an empty plan never creates a file.
        if (frameCount == 0)
        {
            throw new InvalidOperationException("書き出すコマがありません。");
        }

        CancellationToken cancel = options.Cancellation;
        cancel.ThrowIfCancellationRequested();
        // The first pair is masked and cropped separately so each side's size can be recorded.
        // ComposeAndFit then rejects any later pair whose left or right size differs from these.
        PixelFrame firstL = MaskAndCrop(left.Source.GetFrame(plan.Frames[0].Left), left.Masks);
        PixelFrame firstR = MaskAndCrop(right.Source.GetFrame(plan.Frames[0].Right), right.Masks);
        (int lw, int lh) = (firstL.Width, firstL.Height);
        (int rw, int rh) = (firstR.Width, firstR.Height);
        PixelFrame firstComposite = ComposeAndFit(firstL, firstR);
        int width = firstComposite.Width;
        int height = firstComposite.Height;
        Watermark? watermark = options.Watermark ? Watermark.Create(width, height) : null;
        string? note = null;

        (int Left, int Right) cachedKey = plan.Frames[0];
        // The cache starts out holding the first composite, so the writer's request for index 0
        // reuses it instead of decoding both frames again.
        byte[]? cached = firstComposite.Bgra;
        int? gifColors = null;

        PixelFrame FrameAt(int k)
        {
            cancel.ThrowIfCancellationRequested();
            (int li, int ri) = plan.Frames[k];
            // Composing only happens when the index pair changes. Consecutive repeats of the same
            // pair in the plan cost only a copy of the cached pixels.
            if (cachedKey != (li, ri) || cached is null)
            {
                PixelFrame l = MaskAndCrop(left.Source.GetFrame(li), left.Masks);
                PixelFrame r = MaskAndCrop(right.Source.GetFrame(ri), right.Masks);
                PixelFrame composite = ComposeAndFit(l, r);
                if (composite.Width != width || composite.Height != height)
                {
                    throw new InvalidOperationException(MixedSizeMessage);
                }
                cached = composite.Bgra;
                cachedKey = (li, ri);
            }
            // The cached composite is copied for each frame, so burning in the watermark never
            // alters the cached pixels that later frames reuse.
            var prepared = new PixelFrame(width, height, (byte[])cached.Clone());
            watermark?.ApplyTo(prepared);
            options.FrameProgress?.Report(k + 1);
            return prepared;
        }

        try
        {
            switch (options.Format)
            {
                case VideoFormat.Mp4:
                    if (!Mp4Writer.IsAvailable(out string? why))
                    {
                        throw new NotSupportedException(why ?? "この環境では MP4 を作成できません。GIF をお試しください。");
                    }
                    Mp4Writer.Write(outputPath, width, height, plan.Fps, Mp4Writer.BitrateFor(options.Quality),
                        frameCount, i => FrameAt(i).Bgra);
                    break;

                case VideoFormat.Gif:
                    if (plan.Fps > GifMaxFps)
                    {
                        note = $"GIF は 1/100 秒単位でしか間隔を指定できないため、{plan.Fps:0.#} fps は約 {GifMaxFps:0} fps として書き出されます。"
                            + "正確な速度が必要な場合は MP4 をお使いください。";
                    }
                    gifColors = GifWriter.Write(outputPath, frameCount, FrameAt, new GifWriter.Options(FramesPerSecond: plan.Fps));
                    break;

                default:
                    throw new NotSupportedException($"未対応の出力形式です（{options.Format}）。");
            }
        }
        catch
        {
            DeleteQuietly(outputPath);
            throw;
        }

        long size = new FileInfo(outputPath).Length;
        return new ExportResult(outputPath, options.Format, width, height, frameCount, plan.Fps, size,
            DateTime.UtcNow - started, DescribeSideBySideSpeed(options.Speed, plan), gifColors, note);

        // ----- ローカル関数 -----

        PixelFrame ComposeAndFit(PixelFrame l, PixelFrame r)
        {
            // Both sides are checked against the first pair's sizes before composing, so a change
            // on either side is rejected.
            if (l.Width != lw || l.Height != lh || r.Width != rw || r.Height != rh)
            {
                throw new InvalidOperationException(MixedSizeMessage);
            }
            PixelFrame composite = SideBySide.Compose(l, r);
            // TargetWidth is applied to the whole composite, not to each side. For MP4, a
            // composite still wider than MaxMp4Width is then shrunk again, and it is made even
            // only after that.
            if (options.TargetWidth is { } targetWidth)
            {
                composite = WicImaging.Resize(composite, targetWidth);
            }
            if (forMp4 && composite.Width > SideBySide.MaxMp4Width)
            {
                composite = WicImaging.Resize(composite, SideBySide.MaxMp4Width);
            }
            if (forMp4)
            {
                composite = WicImaging.CropToEven(composite);
            }
            return composite;
        }
    }

    /// <summary>左右に並べた動画のファイル名：<c>{左の名前}_lr.{拡張子}</c>。</summary>
    public static string BuildSideBySideFileName(string leftBaseName, VideoFormat format)
        => leftBaseName + "_lr." + format.Extension();

    /// <summary>ログ用：左右に並べるときの秒速・間隔の決め方。</summary>
    public static string DescribeSideBySideSpeed(PlaybackSpeed speed, SideBySidePlan plan)
    {
        // A spatial plan is described by its step in millimetres; otherwise frames are matched by
        // time. An explicit fps is marked as directly set.
        string basis = plan.Spatial
            ? $"位置で {plan.StepMm:0.##} mm ずつ"
            : "時間で合わせる";
        if (speed.ExplicitFps is not null)
        {
            return $"{basis}・{plan.Fps:0.##} fps（直接指定）";
        }
        return $"{basis}（{plan.Fps:0.#} fps で書き出し）";
    }

    /// <summary>書き出し設定の黒い覆い・切り抜きを適用したコマ。</summary>
    public static PixelFrame PreviewFrame(PixelFrame frame, MaskSet? masks) => MaskAndCrop(frame, masks);
}
