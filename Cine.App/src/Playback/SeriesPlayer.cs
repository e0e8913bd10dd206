/*
 * Plays one series from a frame source chosen by Open: a generic source when an input kind is
 * given, otherwise a DICOM multi-frame file, a sequence of two or more ordered files, or a single
 * file. Open then measures the grayscale and may turn on auto windowing through the source's
 * WindowOverride. GetImage turns frames into frozen BGRA bitmaps and caches them by index. The
 * cache is dropped all at once when it reaches 64 MiB, and also when auto grayscale is switched,
 * because cached images were drawn with the old window.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cine.Core.Dicom;
using Cine.Core.Diagnostics;
using Cine.Core.Generic;
using Cine.Core.Imaging;
using Cine.Core.Video;

namespace Cine.App.Playback;

/// <summary>
/// 一つのシリーズを再生する所有者。
///
/// 表示した画像をキャッシュする。キャッシュには上限を置く。
///
/// 生成ではなく <see cref="Open"/> で作る。
/// </summary>
public sealed class SeriesPlayer : IDisposable
{
    /// <summary>キャッシュの上限。</summary>
    private const long MaxCacheBytes = 64L * 1024 * 1024;

    private readonly IFrameSource _source;
    private readonly Dictionary<int, BitmapSource> _cache = [];
    private long _cachedBytes;
    private bool _useAutoGrayscale;

    /// <summary>階調の決め方（元の値から決めたもの）。</summary>
    public GrayscalePlan Grayscale { get; private set; } = GrayscalePlan.None;

    /// <summary>測定の記録口。</summary>
    public static Action<string>? LogSink { get; set; }

    private SeriesPlayer(IFrameSource source, string seriesUid)
    {
        _source = source;
        SeriesUid = seriesUid;
    }

    public string SeriesUid { get; }
    public int FrameCount => _source.FrameCount;

    /// <summary>
    /// 「自動で見やすくする」の状態。自動にできないシリーズでは常に false。切り替えるとキャッシュを捨てる。
    /// </summary>
    public bool UseAutoGrayscale
    {
        get => _useAutoGrayscale;
        set
        {
            // A request for auto on a series whose plan cannot auto stays false and changes
            // nothing.
            var use = value && Grayscale.CanAuto;
            if (_useAutoGrayscale == use) return;
            _useAutoGrayscale = use;
            _source.WindowOverride = use ? Grayscale.Auto : null;
            _cache.Clear();
            _cachedBytes = 0;
        }
    }

    public double SourceFps => _source.Rate.Fps;

    public DataStructureSnapshot Snapshot => _source.Snapshot;

    /// <summary>代表フレームの位置（汎用の入力のときだけ選ぶ）。</summary>
    public int RepresentativeIndex { get; private set; }

    public IGenericFrameSource? Generic => _source as IGenericFrameSource;

    /// <summary>最後に描いたフレームの幅。</summary>
    public int Width { get; private set; }

    /// <summary>最後に描いたフレームの高さ。</summary>
    public int Height { get; private set; }

    /// <summary>シリーズを開く。<paramref name="inputKind"/> があれば汎用の入力として開く。</summary>
    public static SeriesPlayer Open(string seriesUid, bool isMultiFrame, string primaryFile, IReadOnlyList<string> orderedFiles, string? inputKind = null)
    {
        if (inputKind is not null)
        {
            var generic = GenericFrameSources.Open(inputKind, primaryFile, orderedFiles);
            var genericPlayer = new SeriesPlayer(generic, seriesUid);
            genericPlayer.DecideGrayscale();
            // A representative frame is chosen only for generic input; if choosing fails it falls
            // back to 0, and DICOM series keep 0.
            try { genericPlayer.RepresentativeIndex = RepresentativeFrame.Choose(generic); }
            catch { genericPlayer.RepresentativeIndex = 0; }
            return genericPlayer;
        }

        IFrameSource source = isMultiFrame
            ? new MultiFrameSource(DicomImageFile.Open(primaryFile), copyValues: true)
            : orderedFiles.Count >= 2
                ? SequenceFrameSource.FromOrderedFiles(orderedFiles)
                : new MultiFrameSource(DicomImageFile.Open(primaryFile), copyValues: true);

        var player = new SeriesPlayer(source, seriesUid);
        player.DecideGrayscale();
        return player;
    }

    /// <summary>
    /// 階調の見やすさをみて決める。自動にできるときは自動の階調を入れる。どのように決めたかを記録に残す。
    /// </summary>
    private void DecideGrayscale()
    {
        var measured = true;
        // If analysis throws, the plan is None and the log says measuring failed; preview goes on.
        try { Grayscale = GrayscaleAnalyzer.Analyze(_source); }
        catch { Grayscale = GrayscalePlan.None; measured = false; }

        WriteLog(measured ? Grayscale.Describe() : "階調の判定: 測定そのものに失敗した（プレビューはそのまま続ける）");

        if (!Grayscale.CanAuto) return;

        // The field is set directly instead of through the setter: this runs inside Open before
        // any image is cached, so there is nothing to clear.
        _useAutoGrayscale = true;
        _source.WindowOverride = Grayscale.Auto;
    }

    public BitmapSource? GetImage(int index)
    {
        // The unsigned compare rejects negative indexes and indexes at or past FrameCount in one
        // test; e.g. -1 becomes a very large value.
        if ((uint)index >= (uint)FrameCount) return null;
        if (_cache.TryGetValue(index, out var cached)) return cached;

        var frame = _source.GetFrame(index);
        var bitmap = ToBitmap(frame);
        // A cache hit returns before this point, so Width and Height belong to the last frame
        // decoded, not the last one returned.
        Width = frame.Width;
        Height = frame.Height;
        // Trim runs before the insert, so the new bitmap always stays, and the cache can go over
        // the limit by one frame. E.g. a 1024×768 BGRA frame with stride 4096 counts 3 MiB, and
        // about 21 such frames fill the cache.
        Trim();
        _cache[index] = bitmap;
        _cachedBytes += (long)frame.Stride * frame.Height;
        return bitmap;
    }

    /// <summary>
    /// スライダで動かすときに表示するフレーム。汎用の入力では、その位置以前のキーフレームに引き下げる。
    /// </summary>
    public int ScrubFrameFor(int index)
    {
        // E.g. 100 frames, index 150 → 99; if the nearest key frame is 90, the result is 90. The
        // key frame is also clamped to 0 through the clamped index.
        if (FrameCount <= 0) return 0;
        var clamped = Math.Clamp(index, 0, FrameCount - 1);
        return _source is IGenericFrameSource generic
            ? Math.Clamp(generic.KeyFrameAtOrBefore(clamped), 0, clamped)
            : clamped;
    }

    /// <summary>
    /// Skips the cache and the bitmap step, and decodes on every call.
    /// </summary>
    public PixelFrame GetPixelFrame(int index) => _source.GetFrame(index);

    /// <summary>表示用の画像（BGRA、96 dpi、凍結済み）に変換する。</summary>
    public static BitmapSource ToBitmap(PixelFrame frame)
    {
        var bitmap = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null, frame.Bgra, frame.Stride);
        // Frozen, the bitmap cannot change and can be used from threads other than the one that
        // made it.
        bitmap.Freeze();
        return bitmap;
    }

    private static void WriteLog(string message)
    {
        // Errors from the sink are dropped so that logging cannot stop playback.
        try { LogSink?.Invoke(message); } catch { /* ログで全体を落とさない */ }
    }

    /// <summary>キャッシュが上限を超えたら捨てる。</summary>
    private void Trim()
    {
        if (_cachedBytes < MaxCacheBytes) return;
        _cache.Clear();
        _cachedBytes = 0;
    }

    public void Dispose()
    {
        _cache.Clear();
        _cachedBytes = 0;
        _source.Dispose();
    }
}
