/*
 * Art draws the picker's chrome onto a DrawingContext in frame coordinates. Positions are taken
 * from the captured frame's top-left by subtracting frame.Bounds, while sizes are multiplied by
 * the DPI scale of the monitor under the aim. Hint centres a text banner near the bottom of that
 * monitor. Loupe copies a square of captured pixels around the aim and enlarges it into a panel,
 * with warnings above and text lines below, then returns the panel rectangle. Span sets the crop
 * size, and Loupe uses the same size to frame the sample square.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Swatch.Core;

namespace Swatch.Ui;

/// <summary>
/// Drawing helpers for the picker: the hint banner and the loupe magnifier drawn at the aim point on the captured
/// picture, with the inner square at the sample size, guides and border, and a swatch on the first lower line.
/// </summary>
public static class Art
{
    public static readonly Brush Plate = Kit.B(Color.FromArgb(0xEB, 0x16, 0x13, 0x12));
    public static readonly Brush White = Brushes.White;
    public static readonly Brush Soft = Kit.B(Color.FromRgb(0xC4, 0xBA, 0xB4));
    public static readonly Brush Warn = Kit.B(Color.FromRgb(0xFF, 0xC4, 0x57));

    static readonly Typeface Face = new("Segoe UI");
    static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>
    /// A pixels-per-DIP of 1 means the size is used as given, so callers pass sizes already
    /// multiplied by the monitor scale.
    /// </summary>
    public static FormattedText Text(string s, double size, Brush brush, bool bold = false) =>
        new(s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, bold ? Bold : Face, size, brush, 1.0);

    public static void Hint(DrawingContext dc, Frame frame, Pt aim, string hint, double topClear = 0)
    {
        // An empty hint draws nothing at all.
        if (hint.Length == 0)
        {
            return;
        }
        Display display = frame.MonitorAt(aim.X, aim.Y);
        PixelRect b = display.Bounds;
        double s = display.Scale;
        FormattedText t = Text(hint, 12.5 * s, White);
        // The wrap width is the monitor width less a scaled 80px margin, with a floor of 100 so a
        // very narrow monitor still gets a usable width.
        t.MaxTextWidth = Math.Max(100, b.Width - 80 * s);
        t.TextAlignment = TextAlignment.Center;
        double padX = 9 * s, padY = 9 * s;
        // The plate is as wide as the narrower of the measured text and the wrap width, plus
        // padding on both sides.
        double w = Math.Min(t.Width, t.MaxTextWidth) + padX * 2;
        double h = t.Height + padY * 2;
        // The plate is centred on the aim's monitor, and the result is converted from desktop
        // pixels to frame pixels.
        double x = b.X - frame.Bounds.X + (b.Width - w) / 2;
        double y = b.Bottom - frame.Bounds.Y - h - 26 * s;
        // Move the hint to the top of the monitor when the aim comes close to it.
        if (aim.Y - frame.Bounds.Y > y - 120 * s)
        {
            // topClear lets the caller push the banner below something it already draws at the
            // top. For example, on a 1080-high monitor at origin with scale 1 and h = 36, y is
            // 1018, so an aim below 898 moves the banner to 26 + topClear.
            y = b.Y - frame.Bounds.Y + 26 * s + topClear;
        }
        dc.DrawRoundedRectangle(Plate, null, new Rect(new Point(x, y), new Size(w, h)), 6 * s, 6 * s);
        // Centred text is laid out across the whole MaxTextWidth, so the origin shifts left by
        // half the gap between the plate's inner width and that width, which places the lines in
        // the middle of the plate.
        dc.DrawText(t, new Point(x + padX + (w - padX * 2 - t.MaxTextWidth) / 2, y + padY));
    }

    /// <summary>Inner square size for a cell size: about 170px across, at least 7 cells and always odd.</summary>
    public static int Span(int cell) => (Math.Max(7, 170 / Math.Max(2, cell)) | 1);

    /// <summary>
    /// The panel is returned in frame coordinates. For example, with cellAt100 = 10, Span gives 17;
    /// at scale 1.25 the cell becomes round(12.5) = 12, so the grid is 204px.
    /// </summary>
    public static Rect Loupe(DrawingContext dc, Frame frame, Pt aim, int cellAt100, int sample,
        IReadOnlyList<(string Text, Brush Ink, bool Bold)> lines, IReadOnlyList<string> warnings, Rgb? chip = null)
    {
        Display display = frame.MonitorAt(aim.X, aim.Y);
        double s = display.Scale;
        PixelRect fb = frame.Bounds;
        int size = Span(cellAt100);
        int half = size / 2;
        // cx and cy give the aim as a pixel index into the captured image.
        int cx = aim.X - fb.X;
        int cy = aim.Y - fb.Y;

        // Crop around the aim; pixels off the captured desktop read as black.
        var crop = new byte[size * size * 4];
        Picture img = frame.Image;
        for (int row = 0; row < size; row++)
        {
            int sy = cy - half + row;
            if (sy < 0 || sy >= img.Height)
            {
                continue;
            }
            // The source columns are clipped to the image. The destination offset x0 - cx + half
            // keeps each column in its place: with cx = 3 and half = 8, copying starts at crop
            // column 5, and columns 0 to 4 stay zero.
            int x0 = Math.Max(0, cx - half), x1 = Math.Min(img.Width, cx + half + 1);
            if (x1 > x0)
            {
                Buffer.BlockCopy(img.Bgra, (sy * img.Width + x0) * 4, crop, (row * size + x0 - cx + half) * 4, (x1 - x0) * 4);
            }
        }
        // Setting alpha opaque makes the zero-filled cells show as black instead of transparent,
        // and any source alpha is ignored.
        for (int i = 3; i < crop.Length; i += 4)
        {
            crop[i] = 255;
        }
        // At 96 DPI one crop pixel is one unit, which DrawImage then stretches to cell size.
        var cropImage = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, crop, size * 4);

        // A cell is never smaller than 2px.
        double cell = Math.Max(2, Math.Round(cellAt100 * s));
        double gridside = cell * size;
        double pad = 7 * s;
        double aimGap = 22 * s;

        var lower = lines.Select(l => Text(l.Text, (l.Bold ? 14.0 : 11.5) * s, l.Ink, l.Bold)).ToList();
        var warn = warnings.Select(w => Text("⚠ " + w, 11 * s, Warn)).ToList();
        foreach (FormattedText t in lower.Concat(warn))
        {
            // Each line wraps at the grid width, or at a scaled 190px if that is wider. It keeps
            // at most two lines, with an ellipsis on overflow.
            t.MaxTextWidth = Math.Max(gridside, 190 * s);
            t.Trimming = TextTrimming.CharacterEllipsis;
            t.MaxLineCount = 2;
        }
        // DefaultIfEmpty yields a single null when there are no lines, so the content width falls
        // back to the grid side.
        double contentW = Math.Max(gridside, Math.Max(lower.Concat(warn).DefaultIfEmpty().Max(t => t?.Width ?? 0), 0));
        // Each text row adds a scaled 2px of spacing, and a group that is not empty adds one pad
        // before the next section.
        double warnH = warn.Sum(t => t.Height + 2 * s) + (warn.Count > 0 ? pad : 0);
        double lowerH = lower.Sum(t => t.Height + 2 * s) + (lower.Count > 0 ? pad : 0);
        double panelW = contentW + pad * 2;
        double panelH = pad + warnH + gridside + lowerH + pad;

        // Place beside the aim, flipped and clamped to stay inside the monitor the aim is on.
        PixelRect mb = display.Bounds;
        // By default the panel goes below and to the right of the aim. The checks below compare in
        // desktop pixels, while dx and dy are in frame pixels.
        double dx = cx + aimGap, dy = cy + aimGap;
        // If the panel would pass the monitor's right or bottom edge, it flips to the other side
        // of the aim on that axis.
        if (aim.X + aimGap + panelW > mb.Right)
        {
            dx = cx - aimGap - panelW;
        }
        if (aim.Y + aimGap + panelH > mb.Bottom)
        {
            dy = cy - aimGap - panelH;
        }
        // Only the left and top edges are clamped, so a flipped panel cannot leave the monitor on
        // those sides.
        dx = Math.Max(mb.X - fb.X, dx);
        dy = Math.Max(mb.Y - fb.Y, dy);
        // Whole-pixel placement keeps the panel edges and the grid on device pixels.
        dx = Math.Round(dx);
        dy = Math.Round(dy);

        var panel = new Rect(dx, dy, panelW, panelH);
        dc.DrawRoundedRectangle(Plate, new Pen(Kit.B(Color.FromArgb(0xA0, 0xFF, 0xFF, 0xFF)), Math.Max(1, Math.Round(s))), panel, 6 * s, 6 * s);

        double x = dx + pad;
        double y = dy + pad;
        foreach (FormattedText t in warn)
        {
            dc.DrawText(t, new Point(x, y));
            y += t.Height + 2 * s;
        }
        // y is reset to the end of the warning block, which matches warnH including its trailing
        // pad.
        y = dy + pad + warnH;
        // The grid is centred when the text is wider than the grid.
        double left = x + Math.Round((contentW - gridside) / 2);
        double top = y;

        dc.DrawImage(cropImage, new Rect(left, top, gridside, gridside));

        // Below 5px, dividers would cover most of each cell, so none are drawn.
        if (cell >= 5)
        {
            // Cell dividers — guidelines so device-pixel seams render crisp.
            var grid = new Pen(Kit.B(Color.FromArgb(0x2E, 0x80, 0x80, 0x80)), 1);
            var guides = new GuidelineSet();
            // Guidelines are added on every cell edge, including the outer ones, so each line
            // snaps to a pixel seam.
            for (int i = 0; i <= size; i++)
            {
                guides.GuidelinesX.Add(left + i * cell);
                guides.GuidelinesY.Add(top + i * cell);
            }
            dc.PushGuidelineSet(guides);
            // Only the inner dividers from 1 to size - 1 are drawn; the panel covers the outer
            // edges.
            for (int i = 1; i < size; i++)
            {
                dc.DrawLine(grid, new Point(left + i * cell, top), new Point(left + i * cell, top + gridside));
                dc.DrawLine(grid, new Point(left, top + i * cell), new Point(left + gridside, top + i * cell));
            }
            dc.Pop();
        }

        // The sample frame is always an odd number of cells centred on the middle cell. A sample
        // of 5 with half 8 starts at cell 6 and spans 5 cells; an even sample of 4 also spans 5.
        int halfSample = Math.Min(sample, size) / 2;
        double stroke = Math.Max(1, Math.Round(s));
        var sampleRect = new Rect(left + (half - halfSample) * cell, top + (half - halfSample) * cell,
            cell * (halfSample * 2 + 1), cell * (halfSample * 2 + 1));
        // A black ring outside and a white ring inside keep the frame visible on any colour.
        dc.DrawRectangle(null, new Pen(Brushes.Black, stroke), Rect.Inflate(sampleRect, stroke * 1.5, stroke * 1.5));
        dc.DrawRectangle(null, new Pen(White, stroke), Rect.Inflate(sampleRect, stroke / 2, stroke / 2));

        y = top + gridside + pad;
        for (int i = 0; i < lower.Count; i++)
        {
            FormattedText t = lower[i];
            double tx = x;
            if (i == 0 && chip is Rgb c)
            {
                // Swatch of the chip colour on the first lower line.
                double sw = lower[0].Height;
                // The square is as tall as the first line. The 0.5 offset centres the 1px pen on
                // pixel centres.
                dc.DrawRectangle(Kit.B(c.ToColor()), new Pen(White, 1), new Rect(tx + 0.5, y + 0.5, sw - 1, sw - 1));
                tx += sw + 6 * s;
            }
            dc.DrawText(t, new Point(tx, y));
            y += t.Height + 2 * s;
        }
        return panel;
    }
}
