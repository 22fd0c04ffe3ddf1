using System.Globalization;

namespace Swatch.Core;

/// <summary>A point on the screen, in pixels; the values may be negative.</summary>
public readonly record struct Pt(int X, int Y);

/// <summary>How far one colour runs each way from a point, in pixels.</summary>
public readonly record struct Gaps(int X, int Y, int Left, int Right, int Up, int Down)
{
    /// <summary>
    /// Counts the pixel at the point as well as the run on each side: Left 2 and Right 3 gives a
    /// width of 6.
    /// </summary>
    public int Width => Left + 1 + Right;
    public int Height => Up + 1 + Down;
}

/// <summary>A gauge: the distance between two points on a screen, as the overlay draws it.</summary>
/// <remarks>The arithmetic and the words it is spoken in.</remarks>
public static class Gauge
{
    /// <summary>The width, height, distance and bearing between two points.</summary>
    public static (int W, int H, double D, double Angle) Distance(Pt a, Pt b)
    {
        var w = Math.Abs(b.X - a.X);
        var h = Math.Abs(b.Y - a.Y);
        // On the screen down is positive, so the vertical is turned round to give the
        // conventional angle, counter-clockwise from the right.
        var angle = Math.Atan2(-(b.Y - a.Y), b.X - a.X) * 180 / Math.PI;
        // Atan2 returns -180 to 180; this folds it into 0 to 360, so straight down is 270.
        if (angle < 0)
        {
            angle += 360;
        }
        // The squares are taken in double, so large offsets cannot overflow int.
        return (w, h, Math.Sqrt((double)w * w + (double)h * h), angle);
    }

    /// <summary>The angle at the vertex between the two arms, in degrees; 0 when an arm has
    /// no length.</summary>
    public static double Angle(Pt arm1, Pt vertex, Pt arm2)
    {
        double avx = arm1.X - vertex.X, avy = arm1.Y - vertex.Y;
        double cvx = arm2.X - vertex.X, cvy = arm2.Y - vertex.Y;
        var la = Math.Sqrt(avx * avx + avy * avy);
        var lc = Math.Sqrt(cvx * cvx + cvy * cvy);
        if (la == 0 || lc == 0)
        {
            return 0;
        }
        // Rounding can take the cosine just past ±1, where Acos gives NaN; the clamp keeps it in
        // range.
        return Math.Acos(Math.Clamp((avx * cvx + avy * cvy) / (la * lc), -1, 1)) * 180 / Math.PI;
    }

    /// <summary>The placement with a shift held: the end is kept on a horizontal or vertical
    /// line from the start, whichever way it has moved further.</summary>
    public static Pt Lock(Pt from, Pt to) =>
        Math.Abs(to.X - from.X) < Math.Abs(to.Y - from.Y)
            ? new Pt(from.X, to.Y)
            : new Pt(to.X, from.Y);

    /// <summary>The region between two points, as the cropper gives it: inclusive of the
    /// pixels under them, whichever way round they are.</summary>
    public static PixelRect Box(Pt a, Pt b) => new(
        Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
        Math.Abs(b.X - a.X) + 1, Math.Abs(b.Y - a.Y) + 1);

    /// <summary>
    /// p points at a BGRA pixel, so the offsets are blue, green and red in that order; alpha is
    /// ignored.
    /// </summary>
    private static bool Near(byte[] d, int p, int r, int g, int b, int tolerance) =>
        Math.Abs(d[p] - b) <= tolerance && Math.Abs(d[p + 1] - g) <= tolerance && Math.Abs(d[p + 2] - r) <= tolerance;

    /// <summary>How far each way there still is of one colour, from a point, on the picture
    /// itself.</summary>
    public static Gaps FindGaps(Picture pic, int x, int y, int tolerance)
    {
        // A point off the picture is moved to its nearest edge, and the returned X and Y are the
        // clamped ones.
        x = Math.Clamp(x, 0, pic.Width - 1);
        y = Math.Clamp(y, 0, pic.Height - 1);
        var d = pic.Bgra;
        var w = pic.Width;
        var h = pic.Height;
        var start = (y * w + x) * 4;
        var b0 = d[start]; var g0 = d[start + 1]; var r0 = d[start + 2];

        int left = 0;
        while (x - left - 1 >= 0 && Near(d, start - (left + 1) * 4, r0, g0, b0, tolerance)) left++;
        int right = 0;
        while (x + right + 1 < w && Near(d, start + (right + 1) * 4, r0, g0, b0, tolerance)) right++;
        int up = 0;
        while (y - up - 1 >= 0 && Near(d, start - (up + 1) * w * 4, r0, g0, b0, tolerance)) up++;
        int down = 0;
        while (y + down + 1 < h && Near(d, start + (down + 1) * w * 4, r0, g0, b0, tolerance)) down++;

        return new Gaps(x, y, left, right, up, down);
    }

    /// <summary>How a distance is said — divided by the scale and marked @1x when scaled,
    /// otherwise in the pixels as they are.</summary>
    public static string Text(double pixels, double scale, bool scaled) =>
        scaled ? $"{Number(pixels / scale)} px @1x" : $"{Number(pixels)} px";

    /// <summary>The same, bare — for where the number is all.</summary>
    public static string Value(double pixels, double scale, bool scaled) =>
        Number(scaled ? pixels / scale : pixels);

    /// <summary>
    /// Values within 0.005 of a whole number print bare: 12.004 gives "12", 12.25 gives "12.25".
    /// Invariant culture keeps the point as '.'.
    /// </summary>
    private static string Number(double v) =>
        Math.Abs(v - Math.Round(v)) < 0.005 ? Math.Round(v).ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>A bearing, said alongside the distance.</summary>
    public static string Degrees(double angle) => angle.ToString("0.#", CultureInfo.InvariantCulture) + "°";
}
