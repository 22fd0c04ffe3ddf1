namespace Swatch.Core;

/// <summary>A rectangle on the screen, in whole pixels: the left and the top of it and its
/// width and height. <see cref="Right"/> and <see cref="Bottom"/> are the first pixels past
/// it.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Exclusive: X 10 and Width 5 cover 10 to 14, and Right is 15.
    /// </summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>A rectangle with nothing in it. Width or height is checked rather than the
    /// area, which overflows.</summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <param name="x">A point, in the same pixels the rectangle is in.</param>
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;

    public PixelRect Offset(int dx, int dy) => new(X + dx, Y + dy, Width, Height);

    /// <summary>The rectangle between two sets of edges, whichever way round they are — for a
    /// drag, whose edges are where the pointer was.</summary>
    public static PixelRect FromEdges(int left, int top, int right, int bottom) =>
        new(Math.Min(left, right), Math.Min(top, bottom), Math.Abs(right - left), Math.Abs(bottom - top));

    /// <summary>The part the two have in common, or an empty rectangle when they only touch
    /// or do not meet.</summary>
    public PixelRect Intersect(PixelRect o)
    {
        var left = Math.Max(X, o.X);
        var top = Math.Max(Y, o.Y);
        var right = Math.Min(Right, o.Right);
        var bottom = Math.Min(Bottom, o.Bottom);
        // Any case without overlap gives the default, all zeros, rather than a rectangle at the
        // meeting point.
        return right <= left || bottom <= top ? default : new PixelRect(left, top, right - left, bottom - top);
    }

    /// <summary>The smallest rectangle both are in; an empty one counts for nothing.</summary>
    public PixelRect Union(PixelRect o)
    {
        // An empty rectangle is ignored even where it lies, so it cannot stretch the result
        // towards the origin.
        if (IsEmpty)
        {
            return o;
        }
        if (o.IsEmpty)
        {
            return this;
        }
        var left = Math.Min(X, o.X);
        var top = Math.Min(Y, o.Y);
        return new PixelRect(left, top, Math.Max(Right, o.Right) - left, Math.Max(Bottom, o.Bottom) - top);
    }

    public override string ToString() => $"{X},{Y} {Width}x{Height}";
}
