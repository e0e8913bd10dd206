/*
 * Holds small display wrappers whose ToString returns their label, and FrameRange. FrameRange is a
 * closed range of zero-based frame indices. Its helpers clamp every bound into 0 to frameCount-1
 * and keep Start no greater than End.
 */
using System;

using Cine.Core.Data;

namespace Cine.App.ViewModels;

public sealed class SortOptionVm
{
    public required LibraryStore.StudyListSort Value { get; init; }
    public required string Label { get; init; }
    public override string ToString() => Label;
}

public sealed class SpeedOptionVm
{
    public required SpeedKind Kind { get; init; }
    public required string Label  { get; init; }
    public override string ToString() => Label;
}

public readonly record struct FrameRange(int Start, int End)
{
    public int Count => End - Start + 1;

    /// <summary>開始を選ぶ。既存の End を超えていたら閉区間が壊れるので End を末尾へ戻す。</summary>
    public static FrameRange WithStart(FrameRange? current, int frame, int frameCount)
    {
        // A frameCount of 0 or less still gives last = 0, so the result is (0,0).
        int last = Math.Max(frameCount - 1, 0);
        int start = Math.Clamp(frame, 0, last);
        int end = current is { } r ? Math.Clamp(r.End, 0, last) : last;
        // For example, current (2,5), frame 7 and frameCount 10 give start 7. That is past end 5,
        // so end becomes 9, giving (7,9).
        if (start > end) end = last;
        return new FrameRange(start, end);
    }

    public static FrameRange WithEnd(FrameRange? current, int frame, int frameCount)
    {
        int last = Math.Max(frameCount - 1, 0);
        int end = Math.Clamp(frame, 0, last);
        int start = current is { } r ? Math.Clamp(r.Start, 0, last) : 0;
        // For example, current (4,8) with frame 2 resets start to 0, giving (0,2).
        if (start > end) start = 0;
        return new FrameRange(start, end);
    }

    public FrameRange ClampTo(int frameCount)
    {
        int last = Math.Max(frameCount - 1, 0);
        int start = Math.Clamp(Start, 0, last);
        // End is clamped to no less than start, so Count is always at least 1.
        int end = Math.Clamp(End, start, last);
        return new FrameRange(start, end);
    }

    /// <summary>
    /// Displays the range as one-based frame numbers.
    /// </summary>
    public string Describe() => $"{Start + 1}〜{End + 1}";

    /// <summary>確認済みの範囲が求める範囲を含むか。確認済みが無ければ全体とみなす。</summary>
    public static bool Covers(FrameRange? reviewed, FrameRange? wanted, int frameCount)
    {
        if (reviewed is not { } done) return true;

        FrameRange want;
        if (wanted is { } w)
        {
            want = w;
        }
        else
        {
            // With no wanted range and no frames, there is no whole range to compare, so this
            // returns false.
            if (frameCount <= 0) return false;
            want = new FrameRange(0, frameCount - 1);
        }

        // Passes only if the wanted range lies entirely inside the reviewed one.
        return want.Start >= done.Start && want.End <= done.End;
    }
}
