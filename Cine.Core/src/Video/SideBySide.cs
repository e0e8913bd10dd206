using Cine.Core.Imaging;

namespace Cine.Core.Video;

/// <summary>
/// One side's input to a side-by-side render.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Min"/> and <see cref="Max"/> bound the indexes this side may show. With
/// <see cref="Direction"/> +1 the side advances from <see cref="Start"/> toward <see cref="Max"/>,
/// with -1 toward <see cref="Min"/>.
/// </para>
/// <para>
/// A side without a valid <see cref="SpacingMm"/> makes <see cref="SideBySide.Plan"/> fall back to
/// index-synchronised frames at the resolved source rates.
/// </para>
/// </remarks>
public sealed record SideInput(int Start, int Min, int Max, double SourceFps, double? SpacingMm = null, int Direction = 1)
{
    /// <summary>先端まで送ったときの出力フレーム数（端部基準）。</summary>
    public int Available => Math.Max(1, Direction >= 0 ? Max - Start + 1 : Start - Min + 1);
}

/// <summary>
/// The write plan of a side-by-side render: the common fps, the per-frame
/// source indexes, whether the sides are synchronised by position, the step in millimetres in that
/// case, and each side's own length.
/// </summary>
public sealed record SideBySidePlan(
    double Fps,
    IReadOnlyList<(int Left, int Right)> Frames,
    bool Spatial,
    double? StepMm,
    int LeftLength,
    int RightLength);

/// <summary>
/// One film of a side-by-side render: its frame source, masks and input.
/// </summary>
public sealed record SideBySidePart(IFrameSource Source, MaskSet Masks, SideInput Input);

/// <summary>
/// Pure arithmetic and composition helpers for the side-by-side render. This type
/// keeps no state.
/// </summary>
public static class SideBySide
{
    /// <summary>H.264(MP4)専用の最大出力幅。</summary>
    public const int MaxMp4Width = 3840;

    /// <summary>中央値から 10% を超えて離れた刻みがあれば <see cref="SpacingOf"/> が不均等を知らせる。</summary>
    public const double UnevenTolerance = 0.1;

    /// <summary>
    /// 座標の付いた隣り合うフレーム間の距離の中央値を刻みとして返す。距離が1つも無いか、中央値が
    /// ほぼ 0 のときは null。中央値から <see cref="UnevenTolerance"/> を超えて離れた距離があれば
    /// <paramref name="uneven"/> を立てる。
    /// </summary>
    public static double? SpacingOf(IReadOnlyList<double?>? locations, out bool uneven)
    {
        uneven = false;
        if (locations is null)
        {
            return null;
        }

        var gaps = new List<double>();
        double? previous = null;
        foreach (var v in locations)
        {
            // Frames without a location are skipped without breaking the chain, so 0, null, 5
            // gives a single gap of 5.
            if (v is { } value)
            {
                if (previous is { } prior)
                {
                    gaps.Add(Math.Abs(value - prior));
                }

                previous = value;
            }
        }

        if (gaps.Count == 0)
        {
            return null;
        }

        gaps.Sort();
        var middle = gaps.Count / 2;
        // With an even count, the median is the mean of the two middle gaps.
        var median = gaps.Count % 2 == 1 ? gaps[middle] : (gaps[middle - 1] + gaps[middle]) / 2;
        // A near-zero median means the located frames share one position, so there is no usable
        // spacing.
        if (median < 1e-6)
        {
            return null;
        }

        // For example, a median of 2.0 mm flags any gap outside 1.8–2.2 mm.
        uneven = gaps.Any(d => Math.Abs(d - median) > median * UnevenTolerance);
        return median;
    }

    /// <summary>
    /// 送りの向きを返す。座標の付いた最初と最後のフレームを比べ、最後が最初より小さい系列は -1、
    /// それ以外と座標が無い系列は +1。
    /// </summary>
    public static int DirectionOf(IReadOnlyList<double?>? locations)
    {
        if (locations is null)
        {
            return 1;
        }

        double? first = null, last = null;
        foreach (var v in locations)
        {
            if (v is { } value)
            {
                first ??= value;
                last = value;
            }
        }

        // Equal first and last locations count as forward.
        return first is { } a && last is { } b && b < a ? -1 : 1;
    }

    /// <summary>
    /// Default right start for position alignment: the right-side index within
    /// <paramref name="rightMin"/>..<paramref name="rightMax"/> whose location is nearest the location of
    /// the left side's index. <paramref name="gapMm"/> receives that distance, or NaN when no right index
    /// has a location. Returns <paramref name="rightMin"/> when the left index has no location.
    /// </summary>
    public static int AlignByPosition(
        IReadOnlyList<double?> left, int leftIndex,
        IReadOnlyList<double?> right, int rightMin, int rightMax, out double gapMm)
    {
        gapMm = double.NaN;
        // An out-of-range or unlocated left index returns rightMin instead of throwing.
        if (leftIndex < 0 || leftIndex >= left.Count || left[leftIndex] is not { } target)
        {
            return rightMin;
        }

        var best = rightMin;
        var bestGap = double.MaxValue;
        // The bounds are clipped to the list, so a rightMax past the end is allowed.
        for (var i = Math.Max(0, rightMin); i <= Math.Min(rightMax, right.Count - 1); i++)
        {
            if (right[i] is not { } location)
            {
                continue;
            }

            var gap = Math.Abs(location - target);
            // The strict comparison keeps the lowest index when gaps tie.
            if (gap < bestGap)
            {
                bestGap = gap;
                best = i;
            }
        }

        if (bestGap < double.MaxValue)
        {
            gapMm = bestGap;
        }

        return best;
    }

    /// <summary>
    /// Resolve the joint section into the write plan. Spatial sync holds
    /// while both <see cref="SideInput.SpacingMm"/> are valid: the step is the larger or the smaller
    /// spacing, each side advances by step / spacing, and the common fps is the resolved fps of the film
    /// whose stride is closer to 1. Otherwise the common fps is the higher of the two resolved rates and
    /// the frames are index-synchronised.
    /// </summary>
    public static SideBySidePlan Plan(SideInput left, SideInput right, SideBySideStep step, SideBySideEnd end, PlaybackSpeed speed)
    {
        // The "is > 0" test rejects null, zero, negative and NaN spacings.
        var spatial = left.SpacingMm is > 0 && right.SpacingMm is > 0;
        double fps;
        double leftStride, rightStride;
        int leftLength, rightLength;
        double? stepMm = null;
        if (spatial)
        {
            var leftSpacing = left.SpacingMm!.Value;
            var rightSpacing = right.SpacingMm!.Value;

            // 整合先 = 大きい間隔（既定）/小さい間隔。
            var pitch = step == SideBySideStep.Coarse
                ? Math.Max(leftSpacing, rightSpacing)
                : Math.Min(leftSpacing, rightSpacing);
            stepMm = pitch;

            leftStride = pitch / leftSpacing;
            rightStride = pitch / rightSpacing;

            // 共通FPS: ストライドが 1 に近い側の fps。
            var leftCloser = Math.Abs(leftStride - 1) <= Math.Abs(rightStride - 1);
            // On equal distance from 1, the left side's rate wins.
            fps = speed.ResolveFps(leftCloser ? left.SourceFps : right.SourceFps);

            // The 1e-9 keeps an exact quotient such as 6 from flooring to 5 through float error.
            // With Available 10 and stride 1.5, the result is 6+1 = 7 frames.
            leftLength = (int)Math.Floor((left.Available - 1) / leftStride + 1e-9) + 1;
            rightLength = (int)Math.Floor((right.Available - 1) / rightStride + 1e-9) + 1;
        }
        else
        {
            // インデックス同期: 高い方の fps に合わせる。
            var leftFps = speed.ResolveFps(left.SourceFps);
            var rightFps = speed.ResolveFps(right.SourceFps);
            fps = Math.Max(leftFps, rightFps);
            // Both strides are at most 1 because fps is the larger rate, so the slower side
            // repeats frames.
            leftStride = leftFps / fps;
            rightStride = rightFps / fps;

            // The length is rescaled to the common rate. For example, 30 frames at 15 fps in a 30
            // fps plan give 60 output frames.
            leftLength = Math.Max(1, (int)Math.Round(left.Available * fps / leftFps, MidpointRounding.AwayFromZero));
            rightLength = Math.Max(1, (int)Math.Round(right.Available * fps / rightFps, MidpointRounding.AwayFromZero));
        }

        // With HoldLast, the shorter side stops at its last frame through the clamp in Index.
        var frameCount = end == SideBySideEnd.HoldLast ? Math.Max(leftLength, rightLength) : Math.Min(leftLength, rightLength);

        var frames = new List<(int Left, int Right)>(frameCount);
        for (var k = 0; k < frameCount; k++)
        {
            frames.Add((Index(left, k, leftStride, spatial), Index(right, k, rightStride, spatial)));
        }

        return new SideBySidePlan(fps, frames, spatial, stepMm, leftLength, rightLength);
    }

    private static int Index(SideInput side, int k, double stride, bool spatial)
    {
        // Spatial positions round to the nearest frame, while index sync floors with the same
        // epsilon as the length.
        var pos = spatial
            ? (int)Math.Round(k * stride, MidpointRounding.AwayFromZero)
            : (int)Math.Floor(k * stride + 1e-9);
        // This holds the side's last frame once k passes its own length.
        pos = Math.Min(pos, side.Available - 1);
        var sign = side.Direction >= 0 ? 1 : -1;
        // Math.Clamp throws when min exceeds max, so the bounds are ordered first.
        return Math.Clamp(side.Start + sign * pos, Math.Min(side.Min, side.Max), Math.Max(side.Min, side.Max));
    }

    /// <summary>
    /// 両側を高さ合わせで並べた出力寸法。
    /// </summary>
    public static (int Width, int Height) ComposedSize(int leftWidth, int leftHeight, int rightWidth, int rightHeight)
    {
        // Using the smaller height means parts are only ever scaled down.
        var height = Math.Min(leftHeight, rightHeight);
        return (ScaledWidth(leftWidth, leftHeight, height) + ScaledWidth(rightWidth, rightHeight, height), height);
    }

    /// <summary>
    /// <see cref="ComposedSize"/> を、より小さい <c>targetWidth</c> があればその幅へ縮め、MP4 では
    /// <see cref="MaxMp4Width"/> 以下かつ偶数の寸法にしたもの。
    /// <c>targetWidth</c>無し・MP4無しは <see cref="ComposedSize"/> と同じ値を返す。
    /// </summary>
    public static (int Width, int Height) OutputSize(int leftWidth, int leftHeight, int rightWidth, int rightHeight, int? targetWidth, bool forMp4)
    {
        var (width, height) = ComposedSize(leftWidth, leftHeight, rightWidth, rightHeight);

        // A target at or above the composed width, or not positive, leaves the size unchanged.
        if (targetWidth is { } target && target > 0 && target < width)
        {
            (width, height) = ShrinkTo(width, height, target);
        }

        if (forMp4 && width > MaxMp4Width)
        {
            (width, height) = ShrinkTo(width, height, MaxMp4Width);
        }

        if (forMp4)
        {
            // H.264/NV12 は4:2:0。奇数の寸法は切り詰める。
            width &= ~1;
            height &= ~1;
        }

        return (width, height);
    }

    /// <summary>幅を <paramref name="target"/> へ縮める。高さは縦横比を保つ。</summary>
    private static (int Width, int Height) ShrinkTo(int w, int h, int target) =>
        (target, Math.Max(1, (int)Math.Round(h * ((double)target / w))));

    private static int ScaledWidth(int w, int h, int toHeight)
    {
        // An unchanged height returns the width exactly, and scaled widths never drop below 1.
        return h == toHeight ? w : Math.Max(1, (int)Math.Round(w * ((double)toHeight / h)));
    }

    /// <summary>
    /// Compose one output frame: each part is scaled to the common height and the right part is laid
    /// to the right of the left one on an opaque black canvas.
    /// </summary>
    public static PixelFrame Compose(PixelFrame left, PixelFrame right)
    {
        var height = Math.Min(left.Height, right.Height);
        var leftPart = ScaleToHeight(left, height);
        var rightPart = ScaleToHeight(right, height);

        var canvas = new PixelFrame(leftPart.Width + rightPart.Width, height);
        var bytes = canvas.Bgra;
        // Every alpha byte is set to 255 so the canvas is opaque wherever the parts leave it
        // uncovered.
        for (var i = 3; i < bytes.Length; i += 4)
        {
            bytes[i] = 255;
        }

        CopyInto(leftPart, canvas, 0);
        CopyInto(rightPart, canvas, leftPart.Width);
        return canvas;
    }

    private static PixelFrame ScaleToHeight(PixelFrame frame, int height) =>
        frame.Height == height
            ? frame
            : WicImaging.Resize(frame, ScaledWidth(frame.Width, frame.Height, height));

    private static void CopyInto(PixelFrame part, PixelFrame canvas, int x)
    {
        var rows = Math.Min(part.Height, canvas.Height);
        // The copy per row is limited to the canvas width remaining after x, so a part never
        // spills past its row.
        var rowBytes = Math.Min(part.Stride, (canvas.Width - x) * 4);
        for (var row = 0; row < rows; row++)
        {
            Buffer.BlockCopy(part.Bgra, row * part.Stride, canvas.Bgra, row * canvas.Stride + x * 4, rowBytes);
        }
    }
}
