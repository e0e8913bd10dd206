/*
 * Turns typed start and end times into an inclusive frame range for a video. ElapsedTimeline holds
 * each frame's start time. TimeRangeInput parses m:ss or h:mm:ss text into whole seconds, and
 * Resolve maps those seconds onto frame indices through the timeline. TimeRangeViewModel holds the
 * two text boxes and runs parse then resolve in TryApply.
 */
using System.Globalization;
using System.Text;
using Cine.App.Localization;
using Cine.Core.Generic;

namespace Cine.App.ViewModels;

/// <summary>
/// 動画の各コマの経過時間を持ち、時刻とコマ番号を対応づけます。
/// </summary>
public sealed class ElapsedTimeline
{
    private readonly double[] _elapsedMs;

    /// <summary>
    /// Negative times are clamped to 0 and a missing time throws. The duration is the larger of the
    /// given duration and the latest frame time, so it is never shorter than any frame start.
    /// </summary>
    public ElapsedTimeline(int frameCount, Func<int, double?> elapsedMs, double durationMs)
    {
        if (frameCount <= 0) throw new ArgumentOutOfRangeException(nameof(frameCount));
        _elapsedMs = new double[frameCount];
        for (var i = 0; i < frameCount; i++)
        {
            var e = elapsedMs(i) ?? throw new ArgumentException($"経過時間が無いコマ {i}");
            _elapsedMs[i] = e < 0 ? 0 : e;
        }
        var max = _elapsedMs.Max();
        DurationMs = durationMs > max ? durationMs : max;
    }

    /// <summary>読めない動画では範囲選択を出しません。</summary>
    public static ElapsedTimeline? For(IGenericFrameSource source, int frameCount)
    {
        // Returns null for a non-video source, a single frame, a non-positive duration, or any
        // exception while reading frame times.
        if (source is null || source.Kind != GenericFileInspector.KindVideo || frameCount <= 1
            || source.DurationMs <= 0) return null;
        try { return new ElapsedTimeline(frameCount, source.ElapsedMs, source.DurationMs); }
        catch { return null; }
    }

    public int FrameCount => _elapsedMs.Length;
    public double DurationMs { get; }

    /// <summary>全体の長さを経過時間の書式で返します。</summary>
    public string LengthText => LibraryPresenter.FormatElapsed(TimeSpan.FromMilliseconds(DurationMs));

    /// <summary>入力できる最大の秒数です。</summary>
    public long MaxSeconds => (long)Math.Floor(DurationMs / 1000.0);

    /// <summary>
    /// Out-of-range indices are clamped to the first or last frame.
    /// </summary>
    public double ElapsedMs(int index) => _elapsedMs[Math.Clamp(index, 0, _elapsedMs.Length - 1)];

    /// <summary>コマの経過時間を表示用の書式で返します。</summary>
    public string TimeAt(int index) => LibraryPresenter.FormatElapsed(TimeSpan.FromMilliseconds(ElapsedMs(index)));

    /// <summary>コマの経過時間を秒単位（切り捨て）で返します。</summary>
    public long SecondsAt(int index) => (long)Math.Floor(ElapsedMs(index) / 1000.0);

    /// <summary>ms 以降に始まる最初のコマ（無ければ -1）。</summary>
    public int FirstAtOrAfter(double ms)
    {
        // A linear scan from the front that does not assume the times are sorted.
        for (var i = 0; i < _elapsedMs.Length; i++) if (_elapsedMs[i] >= ms) return i;
        return -1;
    }

    /// <summary>ms より前に始まるコマのうち最後の一つ（無ければ -1）。</summary>
    public int LastBefore(double ms)
    {
        for (var i = _elapsedMs.Length - 1; i >= 0; i--) if (_elapsedMs[i] < ms) return i;
        return -1;
    }

    public double RangeDurationMs(FrameRange range)
    {
        // The last frame has no next time, so one average interval is added. With 100 frames over
        // 10000 ms, frames 0 to 9 (starting at 0 and 900 ms) span 1000 ms.
        var interval = DurationMs / FrameCount;
        var span = ElapsedMs(range.End) - ElapsedMs(range.Start) + interval;
        return span < 0 ? 0 : span;
    }

    public string RangeText(FrameRange range) =>
        Loc.F("Preview_RangeTimeText", TimeAt(range.Start), TimeAt(range.End), TimeRangeInput.FormatSpan(RangeDurationMs(range)));
}

public static class TimeRangeInput
{
    /// <summary>全角数字と全角コロンも読み替えて受けます（日本語IMEの素のままでも打てるように）。</summary>
    public static bool TryParse(string text, out long seconds, out string error)
    {
        seconds = 0;
        error = "";
        var normalized = Normalize(text);
        if (normalized.Length == 0) { error = Loc.S("TimeRange_Empty"); return false; }
        var parts = normalized.Split(':');
        // Needs two or three colon-separated parts, each 1 to 6 ASCII digits; a bare number such
        // as 90 is rejected.
        if (parts.Length is < 2 or > 3 || parts.Any(p => p.Length == 0 || !p.All(char.IsAsciiDigit))
            || parts.Any(p => p.Length > 6))
        {
            error = Loc.F("TimeRange_BadFormat", text?.Trim() ?? "");
            return false;
        }
        // Seconds must be 0 to 59, while minutes are capped at 59 only when hours are given. So
        // 90:00 is 5400 seconds, and 1:90:00 is rejected.
        var nums = parts.Select(p => long.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        var sec = nums[^1];
        var min = nums[^2];
        var hour = nums.Length == 3 ? nums[0] : 0;
        if (sec > 59 || (nums.Length == 3 && min > 59)) { error = Loc.F("TimeRange_BadFormat", text?.Trim() ?? ""); return false; }
        seconds = hour * 3600 + min * 60 + sec;
        return true;
    }

    /// <summary>全角の数字とコロンを半角へ直し、空白を捨てます。</summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var builder = new StringBuilder(text.Length);
        var trimmed = text.Trim();
        foreach (var ch in trimmed)
        {
            // Full-width digits map by their offset from full-width zero. Inner spaces are
            // dropped, so 1 : 05 reads as 1:05.
            if (ch is >= '０' and <= '９') builder.Append((char)('0' + (ch - '０')));
            else if (ch is '：' or '∶') builder.Append(':');
            else if (!char.IsWhiteSpace(ch)) builder.Append(ch);
        }
        return builder.ToString();
    }

    /// <summary>
    /// 開始は以降に始まるコマへ、終了はその秒の内に始まるコマへ寄せます。
    /// </summary>
    public static FrameRange? Resolve(ElapsedTimeline timeline, long startSeconds, long endSeconds, out string error)
    {
        error = "";
        // Both times must be within the whole seconds of the duration; a 95.4 s video allows up to
        // 95.
        if (startSeconds > timeline.MaxSeconds || endSeconds > timeline.MaxSeconds)
        {
            error = Loc.F("TimeRange_TooLong", timeline.LengthText);
            return null;
        }
        // Equal start and end are one whole second, as the end covers its second.
        if (startSeconds > endSeconds) { error = Loc.S("TimeRange_StartAfterEnd"); return null; }
        // Start takes the first frame at or after its second. End takes the last frame starting
        // before the next second, so an end of 12 covers frames starting from 12.000 to 12.999 s.
        var start = timeline.FirstAtOrAfter(startSeconds * 1000.0);
        var end = timeline.LastBefore((endSeconds + 1) * 1000.0);
        // start is -1 when no frame starts at or after it; end below start means no frame falls
        // inside the window.
        if (start < 0) { error = Loc.F("TimeRange_TooLong", timeline.LengthText); return null; }
        if (end < start) { error = Loc.S("TimeRange_NoFrames"); return null; }
        return new FrameRange(start, end);
    }

    public static string FormatSeconds(long seconds) =>
        LibraryPresenter.FormatElapsed(TimeSpan.FromSeconds(seconds));

    /// <summary>
    /// 長さを時間・分・秒の単位付きで表します。1時間以上は分までに丸めます。
    /// </summary>
    public static string FormatSpan(double ms)
    {
        // Rounds to the nearest second, half away from zero; anything under 0.5 s gives the
        // under-a-second text.
        var totalSeconds = (long)Math.Round(ms / 1000.0, MidpointRounding.AwayFromZero);
        if (totalSeconds <= 0) return Loc.S("TimeRange_SpanUnderSecond");
        if (totalSeconds >= 3600)
        {
            // From one hour on, the value is rounded to minutes and zero minutes are omitted. 3629
            // s gives 60 minutes, shown as 1 hour; 5430 s gives 91 minutes (90.5 rounded up),
            // shown as 1 hour 31 minutes.
            var totalMinutes = (long)Math.Round(totalSeconds / 60.0, MidpointRounding.AwayFromZero);
            var hours = totalMinutes / 60;
            var minutes = totalMinutes % 60;
            return Loc.F("TimeRange_SpanHours", hours) + (minutes > 0 ? Loc.F("TimeRange_SpanMinutes", minutes) : "");
        }
        var wholeHours = 0;
        // Minutes appear only when positive, and seconds appear when positive or when nothing else
        // was written. 125 s gives 2 minutes 5 seconds, and 120 s gives 2 minutes.
        var minute = totalSeconds / 60;
        var second = totalSeconds % 60;
        var builder = new StringBuilder();
        if (wholeHours > 0) builder.Append(Loc.F("TimeRange_SpanHours", wholeHours));
        if (minute > 0 || (wholeHours > 0 && second > 0)) builder.Append(Loc.F("TimeRange_SpanMinutes", minute));
        if (second > 0 || builder.Length == 0) builder.Append(Loc.F("TimeRange_SpanSeconds", second));
        return builder.ToString();
    }
}

/// <summary>範囲指定の確認です。開いた時の表記のままなら元の範囲を保ちます。</summary>
public sealed class TimeRangeViewModel : Notifier
{
    private readonly ElapsedTimeline _timeline;
    private readonly FrameRange _initial;
    private readonly string _initialStart;
    private readonly string _initialEnd;
    private string _startText;
    private string _endText;
    private string _errorText = "";

    /// <summary>
    /// Without a current range, the initial range runs from the clamped current frame to the last
    /// frame. The initial texts are kept so TryApply can tell whether either box was edited.
    /// </summary>
    public TimeRangeViewModel(ElapsedTimeline timeline, FrameRange? current, int currentFrame)
    {
        _timeline = timeline;
        var last = timeline.FrameCount - 1;
        _initial = current ?? new FrameRange(Math.Clamp(currentFrame, 0, last), last);
        _initialStart = timeline.TimeAt(_initial.Start);
        _initialEnd = timeline.TimeAt(_initial.End);
        _startText = _initialStart;
        _endText = _initialEnd;
    }

    public string StartText
    {
        get => _startText;
        // Null is stored as empty, and any real edit clears the error.
        set { if (Set(ref _startText, value ?? "")) ErrorText = ""; }
    }

    public string EndText
    {
        get => _endText;
        set { if (Set(ref _endText, value ?? "")) ErrorText = ""; }
    }

    public string ErrorText
    {
        get => _errorText;
        private set { if (Set(ref _errorText, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => _errorText.Length > 0;

    /// <summary>動画の長さとコマ数を見せます。</summary>
    public string LengthText
    {
        get => Loc.F("TimeRange_Length", _timeline.LengthText, _timeline.FrameCount.ToString("N0", CultureInfo.InvariantCulture));
    }

    /// <summary>入力を範囲へ直します。表記を変えていない側は元のコマを保ちます。</summary>
    public bool TryApply(out FrameRange range)
    {
        range = default;
        // Compares normalized text, so retyping the same time with full-width digits still counts
        // as unchanged and keeps the original frame.
        var sameStart = TimeRangeInput.Normalize(_startText) == TimeRangeInput.Normalize(_initialStart);
        var sameEnd = TimeRangeInput.Normalize(_endText) == TimeRangeInput.Normalize(_initialEnd);
        // With both sides unchanged, the original range comes back without parsing.
        if (sameStart && sameEnd) { range = _initial; return true; }
        if (!TimeRangeInput.TryParse(_startText, out var startSeconds, out var startError))
        {
            ErrorText = Loc.F("TimeRange_StartPrefix", startError);
            return false;
        }
        if (!TimeRangeInput.TryParse(_endText, out var endSeconds, out var endError))
        {
            ErrorText = Loc.F("TimeRange_EndPrefix", endError);
            return false;
        }
        var resolved = TimeRangeInput.Resolve(_timeline, startSeconds, endSeconds, out var error);
        if (resolved is null) { ErrorText = error; return false; }
        // 片方だけ変えた時、変えていない側がコマ1つずれないよう元の位置を保ちます。
        var start = sameStart ? _initial.Start : resolved.Value.Start;
        var end = sameEnd ? _initial.End : resolved.Value.End;
        // If keeping an original side would put start after end, both sides fall back to the
        // resolved range.
        if (start > end) { start = resolved.Value.Start; end = resolved.Value.End; }
        range = new FrameRange(start, end);
        return true;
    }
}
