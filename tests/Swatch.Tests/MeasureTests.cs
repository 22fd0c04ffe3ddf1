using System.Globalization;
using Swatch.Core;

namespace Swatch.Tests;

/// <summary>The measuring arithmetic the overlays and the ruler rest on, over pictures and
/// screens made here.</summary>
public sealed class MeasureTests
{
    /// <summary>A picture of one grey with the given pixels set, as a grab would give it.</summary>
    private static Picture Pic(int w, int h, params (int X, int Y, byte R, byte G, byte B)[] set)
    {
        var bgra = new byte[w * h * 4];
        Array.Fill(bgra, (byte)100);
        foreach (var (x, y, r, g, b) in set)
        {
            var i = (y * w + x) * 4;
            (bgra[i], bgra[i + 1], bgra[i + 2]) = (b, g, r);
        }
        return new Picture(bgra, w, h);
    }

    private static readonly Display Main = new(1, new PixelRect(0, 0, 1920, 1080), 96, true, @"\\.\DISPLAY1");
    private static readonly Display Left = new(2, new PixelRect(-1280, 200, 1280, 1024), 144, false, @"\\.\DISPLAY2");

    [Theory]
    [InlineData(0, 0, 3, -4, 3, 4, 5, 53.130)]          // up and right: the screen's down is turned round
    [InlineData(0, 0, 3, 4, 3, 4, 5, 306.870)]          // below the start folds into 180 to 360
    [InlineData(10, 10, 10, 30, 0, 20, 20, 270)]        // straight down
    [InlineData(0, 0, -50000, 50000, 50000, 50000, 70710.678, 225)] // squares past int
    public void DistanceGivesTheSidesTheLengthAndTheBearing(int ax, int ay, int bx, int by, int w, int h, double d, double angle)
    {
        var r = Gauge.Distance(new Pt(ax, ay), new Pt(bx, by));

        Assert.Equal((w, h), (r.W, r.H));
        Assert.Equal(d, r.D, 3);
        Assert.Equal(angle, r.Angle, 3);
    }

    [Theory]
    [InlineData(1, 0, 0, 0, 0, 5, 90)]
    [InlineData(-2, 0, 0, 0, 5, 0, 180)]
    [InlineData(0, 0, 0, 0, 4, 4, 0)]   // an arm of no length
    [InlineData(3, 3, 0, 0, 7, 7, 0)]   // parallel arms, where rounding can push the cosine past 1
    public void AngleAtTheVertex(int ax, int ay, int vx, int vy, int cx, int cy, double expected)
    {
        var a = Gauge.Angle(new Pt(ax, ay), new Pt(vx, vy), new Pt(cx, cy));

        Assert.Equal(expected, a, 4);
    }

    [Theory]
    [InlineData(15, 30, 10, 30)]   // moved further down: kept vertical
    [InlineData(30, 15, 30, 10)]   // moved further across: kept horizontal
    [InlineData(20, 20, 20, 10)]   // a tie goes horizontal
    public void ShiftLocksToTheLongerWay(int tx, int ty, int ex, int ey)
    {
        Assert.Equal(new Pt(ex, ey), Gauge.Lock(new Pt(10, 10), new Pt(tx, ty)));
    }

    [Fact]
    public void BoxIncludesThePixelsUnderBothPointsEitherWayRound()
    {
        Assert.Equal(new PixelRect(2, 3, 4, 5), Gauge.Box(new Pt(5, 7), new Pt(2, 3)));
        Assert.Equal(new PixelRect(-4, -4, 1, 1), Gauge.Box(new Pt(-4, -4), new Pt(-4, -4)));
    }

    [Fact]
    public void FindGapsRunsToTheFirstOtherColourWithinTheTolerance()
    {
        // Grey everywhere, except a red a little off at (3, 1) and black at (1, 0).
        var pic = Pic(5, 3, (3, 1, 103, 100, 100), (1, 0, 0, 0, 0));

        Assert.Equal(new Gaps(1, 1, 1, 1, 0, 1), Gauge.FindGaps(pic, 1, 1, 0));
        Assert.Equal(new Gaps(1, 1, 1, 3, 0, 1), Gauge.FindGaps(pic, 1, 1, 5));
        // A point off the picture is measured from the nearest edge, and says so.
        Assert.Equal(new Gaps(0, 2, 0, 4, 2, 0), Gauge.FindGaps(pic, -4, 9, 0));
    }

    [Theory]
    [InlineData(12.004, 1.0, false, "12 px")]
    [InlineData(24.5, 2.0, true, "12.25 px @1x")]
    [InlineData(10.0, 1.5, true, "6.67 px @1x")]
    public void LengthTextInRealAndScaledPixels(double pixels, double scale, bool scaled, string expected)
    {
        // A comma-decimal culture, since the text must keep '.' whatever the user's settings.
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(expected, Gauge.Text(pixels, scale, scaled));
        }
        finally
        {
            CultureInfo.CurrentCulture = before;
        }
    }

    [Fact]
    public void IntersectKeepsTheOverlapAndNothingWhereRectanglesOnlyTouch()
    {
        var a = new PixelRect(-10, 0, 20, 10);

        Assert.Equal(new PixelRect(5, 2, 5, 8), a.Intersect(new PixelRect(5, 2, 50, 50)));
        Assert.Equal(default, a.Intersect(new PixelRect(10, 0, 5, 5)));
        Assert.Equal(default, a.Intersect(new PixelRect(-10, 10, 20, 10)));
    }

    [Fact]
    public void UnionCoversBothAndAnEmptyOneCountsForNothing()
    {
        var a = new PixelRect(100, 100, 10, 10);

        Assert.Equal(new PixelRect(-20, 100, 130, 15), a.Union(new PixelRect(-20, 105, 5, 10)));
        // An empty rectangle at the origin would otherwise stretch the union to it.
        Assert.Equal(a, a.Union(new PixelRect(0, 0, 0, 5)));
        Assert.Equal(a, new PixelRect().Union(a));
    }

    [Fact]
    public void AverageAtACornerCountsOnlyThePixelsOnThePictureRoundingHalfUp()
    {
        // The 3 × 3 square at (0, 0) keeps 2 × 2: reds 10, 11, 10, 11 average 10.5.
        var pic = Pic(3, 3, (0, 0, 10, 0, 0), (1, 0, 11, 0, 0), (0, 1, 10, 0, 0), (1, 1, 11, 0, 0));

        Assert.Equal(new Rgb(11, 0, 0), pic.Average(0, 0, 3));
    }

    [Fact]
    public void VirtualCoversAScreenLeftOfThePrimary()
    {
        Assert.Equal(new PixelRect(-1280, 0, 3200, 1224), Screens.Virtual([Main, Left]));
        Assert.Equal(default, Screens.Virtual([]));
    }

    [Fact]
    public void AtFindsTheScreenUnderAPointOrFallsBackToThePrimaryThenTheFirst()
    {
        Assert.Same(Left, Screens.At([Main, Left], -1, 200));
        Assert.Same(Main, Screens.At([Left, Main], -1, 199));   // in the gap above the left screen
        Assert.Same(Left, Screens.At([Left, Main with { Primary = false }], 5000, 5000));
    }

    [Fact]
    public void ColourAtShiftsByANegativeOriginAndClampsOffTheFrame()
    {
        var frame = new Frame
        {
            Monitors = [],
            Bounds = new PixelRect(-2, -1, 4, 2),
            Image = Pic(4, 2, (0, 0, 1, 0, 0), (3, 1, 2, 0, 0), (0, 1, 3, 0, 0)),
        };

        Assert.Equal(new Rgb(1, 0, 0), frame.ColourAt(-2, -1));
        Assert.Equal(new Rgb(2, 0, 0), frame.ColourAt(1, 0));
        Assert.Equal(new Rgb(3, 0, 0), frame.ColourAt(-50, 50));
    }
}
