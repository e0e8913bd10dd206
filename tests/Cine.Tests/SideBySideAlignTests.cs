using Cine.Core.Video;

namespace Cine.Tests;

/// <summary>
/// The rules the convert window's side-by-side view rests on: spacing and direction from each
/// series' slice locations, the right side's start found by position, and the plan that follows.
/// </summary>
public class SideBySideAlignTests
{
    // Left: 10 slices, 2 mm apart, head to foot. Right: 10 slices, 3 mm apart, foot to head.
    private static readonly double?[] Left = [0, 2, 4, 6, 8, 10, 12, 14, 16, 18];
    private static readonly double?[] Right = [27, 24, 21, 18, 15, 12, 9, 6, 3, 0];

    [Fact]
    public void TwoSeriesOfOneStudyPlayTheSamePositionsSideBySide()
    {
        var leftSpacing = SideBySide.SpacingOf(Left, out var leftUneven);
        var rightSpacing = SideBySide.SpacingOf(Right, out var rightUneven);
        Assert.Equal((2.0, 3.0, false, false), (leftSpacing, rightSpacing, leftUneven, rightUneven));
        // Opposite directions: the right side plays backwards to follow the left.
        var direction = SideBySide.DirectionOf(Left) * SideBySide.DirectionOf(Right);
        Assert.Equal(-1, direction);

        // The left side stands at 6 mm; the right side starts where it also shows 6 mm.
        var rightStart = SideBySide.AlignByPosition(Left, 3, Right, 0, 9, out var gap);
        Assert.Equal((7, 0.0), (rightStart, gap));

        var plan = SideBySide.Plan(
            new SideInput(3, 0, 9, 30, leftSpacing),
            new SideInput(rightStart, 0, 9, 30, rightSpacing, direction),
            SideBySideStep.Coarse, SideBySideEnd.HoldLast, PlaybackSpeed.Normal);
        Assert.Equal((true, 3.0, 5, 8), (plan.Spatial, plan.StepMm, plan.LeftLength, plan.RightLength));
        // While both sides move, every pair shows the same place within half a step.
        Assert.All(plan.Frames.Take(5), f => Assert.InRange(Math.Abs(Left[f.Left]!.Value - Right[f.Right]!.Value), 0, 1.5));
        // Then the shorter left side holds its last slice.
        Assert.Equal((9, 0), plan.Frames[^1]);
    }

    [Theory]
    [InlineData(new double[] { 5, 5, 5 })]  // one position only
    [InlineData(new double[] { 5 })]        // no gap at all
    public void GivesNoSpacingWithoutADistance(double[] locations) =>
        Assert.Null(SideBySide.SpacingOf(locations.Select(v => (double?)v).ToList(), out _));

    [Fact]
    public void SkipsSlicesWithoutLocationAndFlagsUnevenGaps()
    {
        // The missing slice does not break the chain: gaps are 2, 2, 4 -> median 2, one uneven.
        var spacing = SideBySide.SpacingOf([0, 2, null, 4, 8], out var uneven);
        Assert.Equal((2.0, true), (spacing, uneven));
        Assert.Equal(-1, SideBySide.DirectionOf([null, 9, null, 1]));
        Assert.Equal(1, SideBySide.DirectionOf([null, null]));
    }

    [Fact]
    public void AlignsWithinTheAllowedRangeOnly()
    {
        // 6 mm is at right index 7, but only 0..4 may be shown: the nearest there is 4 (15 mm).
        Assert.Equal((4, 9.0), (SideBySide.AlignByPosition(Left, 3, Right, 0, 4, out var gap), gap));
        // A left slice without a location leaves the right side at its first allowed frame.
        Assert.Equal(2, SideBySide.AlignByPosition([null, 1], 0, Right, 2, 9, out gap));
        Assert.True(double.IsNaN(gap));
    }
}
