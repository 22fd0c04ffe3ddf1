using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Swatch.Core;

namespace Swatch.Ui;

/// <summary>The pixel ruler: point-to-point distance, a drawn box, the gap around
/// the aim, an angle, and guide lines. Everything reads off the captured frame, so
/// what you measure is what you see.
///
/// One tool is active at a time: D distance, B box, G smart gaps, A angle,
/// L guides. Holding Shift keeps the pair of points level or upright. Arrows nudge
/// the box or the aim, Ctrl+arrows by 10 px, and Shift+arrows resize the box.
/// [ and ] change how fussy the gap tool is, with Shift by 10. U switches between
/// real and scaled pixels, and S saves what is on screen as a PNG.</summary>
public sealed class MeasureOverlay : ScreenOverlay
{
    public enum Tool { Distance, Box, Gaps, Angle, Guides }

    static readonly (Tool Tool, Key Key, string Label)[] Tools =
        [(Tool.Distance, Key.D, "Distance"), (Tool.Box, Key.B, "Box"),
         (Tool.Gaps, Key.G, "Smart gaps"), (Tool.Angle, Key.A, "Angle"),
         (Tool.Guides, Key.L, "Guides")];

    // The palette stays local, and the halo is what keeps a 1 px stroke readable
    // over white UI.
    static readonly Brush Halo = Kit.B(Color.FromArgb(0x96, 0, 0, 0));
    static readonly Brush Ink = Kit.B(Color.FromRgb(255, 92, 53));
    static readonly Brush Tint = Kit.B(Color.FromArgb(0x2E, 255, 92, 53));
    static readonly Brush Thin = Kit.B(Color.FromArgb(0x96, 255, 92, 53));
    static readonly Brush GuideInk = Kit.B(Color.FromRgb(0, 200, 255));

    // =============================================================== DATA

    /// Anything the overlay has measured. Records, so two reads can be compared by value.
    public abstract record Item;
    public sealed record DistanceItem(Pt A, Pt B) : Item;
    public sealed record BoxItem(PixelRect R) : Item;
    public sealed record GapItem(Gaps G) : Item;
    public sealed record AngleItem(Pt A, Pt V, Pt B) : Item;
    public sealed record GuideItem(bool Vertical, int Pos) : Item;

    public List<Item> Items { get; } = [];

    public Tool Current { get; set; }
    public bool Scaled { get; set; }
    public int Tolerance { get; set; } = 12;
    public bool GuideVertical { get; set; } = true;

    /// <summary>The last value Click copied, so a test can see which number was where.</summary>
    public string LastCopied { get; private set; } = "";

    /// <summary>The last picture saved, so a test can see where it went.</summary>
    public string LastSaved { get; private set; } = "";

    public Action<string> Copy { get; set; } = Kit.Copy;

    internal IReadOnlyList<(Rect, string)> Labels => _labels;

    public event Action? OptionsChanged;

    // One drag at a time. New draws a box from the aim, Move slides the one under it,
    // Handle resizes from the corner or edge nearest the press.
    enum Drag { None, New, Move, Handle }

    readonly List<Pt> _points = [];
    readonly List<(Rect R, string Value)> _labels = [];

    Drag _drag = Drag.None;
    int _active = -1, _handle;
    Pt _anchor;
    PixelRect _orig;
    string _flash = "";

    TaskCompletionSource<bool>? _done;

    public MeasureOverlay() : base("Swatch pixel ruler") { }

    /// Open over <paramref name="frame"/> and resolve when the person closes it. A
    /// second call abandons the first.
    public Task Start(Frame frame)
    {
        // A second Start resolves the earlier caller's task with false, so that caller learns it
        // was replaced rather than closed. A close through Cancel resolves with true.
        _done?.TrySetResult(false);
        _done = new TaskCompletionSource<bool>();
        Items.Clear(); _points.Clear(); _drag = Drag.None; _active = -1; _flash = "";
        Open(frame);
        return _done.Task;
    }

    public override void Cancel()
    {
        // The task is taken and cleared before Shut runs. A repeated Cancel then finds nothing to
        // resolve and cannot complete a later Start's task.
        var done = _done; _done = null;
        Shut();
        done?.TrySetResult(true);
    }

    // ===================================================== AIM + MEASUREMENTS

    /// The smart-gap measurement at the aim, global on both axes.
    public Gaps GapsAtAim()
    {
        var b = Frame.Bounds;
        // Gauge works in frame-local pixels, so the aim is moved into the frame first and the
        // result is moved back to global coordinates below. With bounds at (-1920, 0) and the aim
        // at (-1900, 40), Gauge sees (20, 40).
        var g = Gauge.FindGaps(Frame.Image, Aim.X - b.X, Aim.Y - b.Y, Tolerance);
        g = g with { X = g.X + b.X, Y = g.Y + b.Y };
        return g;
    }

    // ================================================================ INPUT

    protected override void OnDown(bool right, ModifierKeys mods)
    {
        if (right) { Back(); return; }

        // A plain left click on a reading that is on screen copies it and keeps the tool.
        // Alt leaves that gesture alone, so a person who wants the gap under a label gets
        // it, and one who wants the pixel gets that instead.
        var b = Frame.Bounds;
        // Label rectangles are in frame-local space, and the aim is taken at its pixel centre to
        // match them. Values() builds those rectangles.
        var p = new Point(Aim.X - b.X + 0.5, Aim.Y - b.Y + 0.5);
        if ((mods & ModifierKeys.Alt) == 0)
            foreach (var (r, v) in _labels)
                if (r.Contains(p))
                {
                    LastCopied = v; Copy(v); _flash = "Copied " + v;
                    return;
                }
        _flash = "";
        bool shift = (mods & ModifierKeys.Shift) != 0;

        switch (Current)
        {
            case Tool.Distance:
                // The first click only records a point. The second click makes the item, with
                // Shift locking it level or upright against the first.
                if (_points.Count == 0) _points.Add(Aim);
                else
                {
                    Items.Add(new DistanceItem(_points[0], shift ? Gauge.Lock(_points[0], Aim) : Aim));
                    _points.Clear();
                }
                break;

            case Tool.Angle:
                _points.Add(Aim);
                if (_points.Count == 3)
                {
                    Items.Add(new AngleItem(_points[0], _points[1], _points[2]));
                    _points.Clear();
                }
                break;

            case Tool.Gaps:
                Items.Add(new GapItem(GapsAtAim()));
                break;

            case Tool.Guides:
                // Pos is X for a vertical guide and Y for a horizontal one.
                Items.Add(new GuideItem(GuideVertical, GuideVertical ? Aim.X : Aim.Y));
                break;

            case Tool.Box:
                if (_active >= 0 && _active < Items.Count && Items[_active] is BoxItem cur)
                {
                    var r = cur.R;
                    int h = HandleAt(r, Aim.X, Aim.Y);
                    // Handles are tested before the body because the handles sit on the box's own
                    // edge pixels. If the body were tested first, Move would win every grab near
                    // an edge.
                    if (h >= 0) { _drag = Drag.Handle; _handle = h; _orig = r; _anchor = Aim; return; }
                    if (r.Contains(Aim.X, Aim.Y)) { _drag = Drag.Move; _orig = r; _anchor = Aim; return; }
                }
                // Any press that misses the active box's handles and body starts a new box.
                _drag = Drag.New; _anchor = Aim;
                Items.Add(new BoxItem(Gauge.Box(Aim, Aim)));
                _active = Items.Count - 1;
                break;
        }
    }

    protected override void OnMove(ModifierKeys mods)
    {
        if (_drag == Drag.None || _active < 0 || _active >= Items.Count) return;
        var f = Frame.Bounds;

        // Move goes through Keep, so the box keeps its size at the frame edge. Handle is cut to
        // the frame instead, because a resize there is meant to change the size.
        Items[_active] = new BoxItem(_drag switch
        {
            Drag.New => Gauge.Box(_anchor, Aim),
            Drag.Move => Keep(_orig.Offset(Aim.X - _anchor.X, Aim.Y - _anchor.Y)),
            _ => Resize(_orig, _handle, Aim.X - _anchor.X, Aim.Y - _anchor.Y).Intersect(f),
        });
    }

    protected override void OnUp(ModifierKeys mods)
    {
        if (_drag == Drag.None) return;
        OnMove(mods);
        // A click that never dragged drops the box it started.
        if (_drag == Drag.New && Aim == _anchor && _active >= 0 && _active < Items.Count)
        { Items.RemoveAt(_active); _active = -1; }
        _drag = Drag.None;
    }

    void Back()
    {
        if (_points.Count > 0) { _points.Clear(); return; }
        if (_drag != Drag.None) { _drag = Drag.None; return; }
        Cancel();
    }

    /// Nudge by arrows, resize by Shift+arrows, acting on the box when there is one and
    /// the pixel where not: that keeps the pixel tool usable from the keyboard alone.
    protected override void OnKey(Key key, ModifierKeys mods)
    {
        bool ctrl = (mods & ModifierKeys.Control) != 0;
        bool shift = (mods & ModifierKeys.Shift) != 0;
        // The copyable labels are rebuilt by the next Render. Clearing them here keeps a click
        // made between the key and that render from copying a stale value.
        _labels.Clear();

        int dx = key == Key.Left ? -1 : key == Key.Right ? 1 : 0;
        int dy = key == Key.Up ? -1 : key == Key.Down ? 1 : 0;
        if (dx != 0 || dy != 0)
        {
            int s = ctrl ? 10 : 1;
            if (Current == Tool.Box && _active >= 0 && _active < Items.Count && Items[_active] is BoxItem cur)
            {
                var r = cur.R;
                Items[_active] = new BoxItem(shift
                    ? new PixelRect(r.X, r.Y, Math.Max(1, r.Width + dx * s), Math.Max(1, r.Height + dy * s)).Intersect(Frame.Bounds)
                    : Keep(r.Offset(dx * s, dy * s)));
            }
            else Nudge(dx * s, dy * s);
            return;
        }

        if (ctrl && key == Key.S) { Save(); return; }
        if (ctrl && key == Key.Z) { RemoveLast(); return; }
        // Any other Ctrl chord is swallowed, so Ctrl+D or Ctrl+B never switch tools.
        if (ctrl) return;

        foreach (var (tool, toolKey, _) in Tools)
            if (key == toolKey) { Current = tool; _points.Clear(); _drag = Drag.None; _flash = ""; return; }

        switch (key)
        {
            case Key.Escape: Back(); return;
            case Key.Back: case Key.Delete: RemoveLast(); return;
            case Key.X: Items.Clear(); _points.Clear(); _active = -1; return;
            case Key.U: Scaled = !Scaled; OptionsChanged?.Invoke(); return;
            case Key.S: Save(); return;
            case Key.H: Current = Tool.Guides; GuideVertical = false; return;
            case Key.V: Current = Tool.Guides; GuideVertical = true; return;
            case Key.Tab:
            // Tab falls through to Space, and both flip the guide axis only while the Guides tool
            // is active.
            case Key.Space: if (Current == Tool.Guides) GuideVertical = !GuideVertical; return;
            // Tolerance is kept within 0..128 by this key and the next. From 5, Shift+[ gives 0,
            // not -5.
            case Key.OemOpenBrackets: Tolerance = Math.Max(0, Tolerance - (shift ? 10 : 1)); OptionsChanged?.Invoke(); return;
            case Key.OemCloseBrackets: Tolerance = Math.Min(128, Tolerance + (shift ? 10 : 1)); OptionsChanged?.Invoke(); return;
        }
    }

    void RemoveLast()
    {
        // Half-placed points are undone one at a time before any finished item is touched.
        if (_points.Count > 0) { _points.RemoveAt(_points.Count - 1); return; }
        if (Items.Count == 0) return;
        Items.RemoveAt(Items.Count - 1);
        // The item removed may have been the active box, so the selection is dropped rather than
        // left pointing past the end of the list.
        _active = -1;
    }

    // ================================================================ BOXES

    /// A box slid or nudged off the capture is pulled back on rather than cut, so it
    /// never loses its size and its readout never changes under the person's hand.
    PixelRect Keep(PixelRect r)
    {
        // Math.Max keeps the clamp range valid when the box is wider or taller than the frame. In
        // that case the box sits at the frame's left or top edge. With the frame spanning 0..1920,
        // a 200 px box moved to X 1800 comes back to X 1720.
        var b = Frame.Bounds;
        return new PixelRect(
            Math.Clamp(r.X, b.X, Math.Max(b.X, b.Right - r.Width)),
            Math.Clamp(r.Y, b.Y, Math.Max(b.Y, b.Bottom - r.Height)),
            r.Width, r.Height);
    }

    /// The eight handles, corners first, numbered clockwise from the top left: the
    /// hit test and the grab both read this order.
    public static (int X, int Y)[] HandlePoints(PixelRect r) =>
        [(r.X, r.Y), (r.X + r.Width / 2, r.Y), (r.Right - 1, r.Y), (r.Right - 1, r.Y + r.Height / 2),
         (r.Right - 1, r.Bottom - 1), (r.X + r.Width / 2, r.Bottom - 1), (r.X, r.Bottom - 1), (r.X, r.Y + r.Height / 2)];

    int HandleAt(PixelRect r, int x, int y)
    {
        // The reach is 6 px at the monitor's own scale, in captured pixels.
        int reach = (int)Math.Ceiling(6 * ScaleAt(x, y));
        var hs = HandlePoints(r);
        for (int i = 0; i < hs.Length; i++)
            if (Math.Abs(hs[i].X - x) <= reach && Math.Abs(hs[i].Y - y) <= reach) return i;
        return -1;
    }

    static PixelRect Resize(PixelRect r, int handle, int dx, int dy)
    {
        // The edges are taken as inclusive pixels, matching HandlePoints. Each handle moves only
        // its own edges: corners move two, and the middle handles move one.
        int l = r.X, t = r.Y, ri = r.Right - 1, b = r.Bottom - 1;
        if (handle is 0 or 6 or 7) l += dx;
        if (handle is 2 or 3 or 4) ri += dx;
        if (handle is 0 or 1 or 2) t += dy;
        if (handle is 4 or 5 or 6) b += dy;
        return Gauge.Box(new Pt(l, t), new Pt(ri, b));
    }

    // ================================================================ SAVE

    /// Write what is on screen to a PNG. A failed write is logged and shown on the
    /// hint line rather than ending the tool.
    public string Save(string? file = null)
    {
        if (Frame == null) return "";
        try
        {
            if (file == null)
            {
                Directory.CreateDirectory(Paths.MeasureDir);
                file = Path.Combine(Paths.MeasureDir, $"Measure {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
            }
            var vis = new DrawingVisual();
            // Nearest-neighbour scaling keeps the captured pixels sharp if the image is scaled at
            // all.
            RenderOptions.SetBitmapScalingMode(vis, BitmapScalingMode.NearestNeighbor);
            using (var dc = vis.RenderOpen())
            {
                // The captured frame goes under the drawing.
                dc.DrawImage(Frame.Image.ToBitmap(), new Rect(0, 0, Frame.Bounds.Width, Frame.Bounds.Height));
                DrawItems(dc, Frame, true);
            }
            // 96 dpi makes one bitmap pixel equal one device-independent unit. The picture
            // therefore has exactly the captured frame's pixel size.
            var bmp = new RenderTargetBitmap(Frame.Bounds.Width, Frame.Bounds.Height, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(vis);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(file)) png.Save(fs);
            LastSaved = file;
            _flash = "Saved " + file;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OutOfMemoryException)
        { Log.Write("Save measurements: " + ex.Message); _flash = "Could not save: " + ex.Message; }
        // On failure this returns whatever was saved last, or "" if nothing has been saved.
        // Callers cannot tell a failed write from an earlier success by the return value alone.
        return LastSaved;
    }

    // ================================================================ DRAWING

    protected override void Render(DrawingContext dc, Frame frame)
    {
        _labels.Clear();
        DrawItems(dc, frame, false);

        var b = frame.Bounds;
        double scale = frame.MonitorAt(Aim.X, Aim.Y).Scale;
        double edge = Math.Max(1, Math.Round(scale));
        var disp = frame.MonitorAt(Aim.X, Aim.Y).Bounds;
        var monitorRect = new Rect(disp.X - b.X, disp.Y - b.Y, disp.Width, disp.Height);
        // Half a pixel puts 1 px lines on the centre of the aim pixel rather than on its edge.
        double ax = Aim.X - b.X + 0.5, ay = Aim.Y - b.Y + 0.5;
        var rows = new List<(string Text, Brush Ink, bool Bold)>();

        switch (Current)
        {
            case Tool.Gaps:
                DrawGaps(dc, frame, GapsAtAim(), true);
                break;
            case Tool.Guides:
                var pen = new Pen(GuideInk, edge) { DashStyle = DashStyles.Dash };
                if (GuideVertical) dc.DrawLine(pen, new Point(ax, monitorRect.Top), new Point(ax, monitorRect.Bottom));
                else dc.DrawLine(pen, new Point(monitorRect.Left, ay), new Point(monitorRect.Right, ay));
                break;
            default:
                var line = new Pen(Thin, 1);
                dc.DrawLine(line, new Point(monitorRect.Left, ay), new Point(monitorRect.Right, ay));
                dc.DrawLine(line, new Point(ax, monitorRect.Top), new Point(ax, monitorRect.Bottom));
                break;
        }
        if (Current == Tool.Distance && _points.Count == 1)
        {
            // Under Testing the live Shift lock is skipped, so a result does not depend on the
            // real keyboard state.
            var to = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && !Testing ? Gauge.Lock(_points[0], Aim) : Aim;
            DrawDistance(dc, frame, new DistanceItem(_points[0], to), true);
        }
        if (Current == Tool.Angle && _points.Count > 0)
        {
            if (_points.Count == 1) Line(dc, frame, _points[0], Aim, edge);
            else DrawAngle(dc, frame, new AngleItem(_points[0], _points[1], Aim), true);
        }

        var col = frame.ColourAt(Aim.X, Aim.Y, 1);
        rows.Add(($"{Aim.X}, {Aim.Y}", Art.White, true));
        rows.Add(($"{col.Hex(true, true)}   ·   {scale * 100:0}% scaling", Art.Soft, false));
        // The loupe under the aim, with its position and colour.
        Art.Loupe(dc, frame, Aim, 8, 1, rows, [], null);

        // panel: a row of tool names and its own gesture, over the hint underneath.
        var pad = 8 * scale;
        var cells = Tools.Select(t => Art.Text($"{t.Key}  {t.Label}", 12.5 * scale, t.Tool == Current ? Ink : Art.White, t.Tool == Current)).ToList();
        cells.Add(Art.Text(Scaled ? $"U  Units: scaled to {scale * 100:0}%" : "U  Units: real pixels", 12.5 * scale, Art.Soft, false));
        if (Current == Tool.Gaps) cells.Add(Art.Text($"[ ]  Tolerance {Tolerance}", 12.5 * scale, Art.Soft, false));

        double h = cells[0].Height + 2 * pad;
        // the panel moves to the bottom of the screen when the aim is under it.
        double x = disp.X - b.X + 26 * scale, y = disp.Y - b.Y + 22 * scale;
        double w = cells.Sum(p => p.Width + 2 * pad) + pad;
        // The panel only moves down when the aim is within 60 px of it, scaled, on both axes. The
        // hint is then offset by the panel's height in the last call.
        if (Aim.Y - b.Y < y + h + 60 * scale && Aim.X - b.X < x + w + 60 * scale) y = monitorRect.Bottom - h - 70 * scale;

        dc.DrawRoundedRectangle(Art.Plate, null, new Rect(x, y, w, h), 6 * scale, 6 * scale);
        double left = x + pad;
        foreach (var cell in cells)
        {
            dc.DrawText(cell, new Point(left + pad / 2, y + pad));
            left += cell.Width + 2 * pad;
        }

        // A copy, save or error message takes the place of the tool's hint, and the general help
        // line is left off while it shows.
        string hint = _flash != "" ? _flash
            : Current switch
            {
                Tool.Distance => _points.Count == 0 ? "Click the first point" : "Click the second point   ·   Hold Shift to keep it level or upright",
                Tool.Box => _active >= 0 ? "Drag the handles or the box   ·   Arrow keys nudge it, with Shift they resize it   ·   Drag elsewhere for another box" : "Drag a box",
                Tool.Gaps => "Move over a gap to see its size   ·   Click to keep the reading   ·   [ and ] change the tolerance",
                Tool.Angle => _points.Count == 0 ? "Click the end of the first arm" : _points.Count == 1 ? "Click the corner of the angle" : "Click the end of the second arm",
                _ => "Click to drop a " + (GuideVertical ? "vertical" : "horizontal") + " guide   ·   Tab switches direction (H and V too)",
            };
        Art.Hint(dc, frame, Aim, hint + (_flash == "" ? "   ·   Click a value to copy it (Alt+click to reach what is under it)   ·   Del removes the last   ·   S saves a picture   ·   Esc leaves" : ""), y < monitorRect.Top + 100 * scale ? h + 10 * scale : 0);
    }

    void DrawItems(DrawingContext dc, Frame frame, bool saving)
    {
        for (int i = 0; i < Items.Count; i++)
            switch (Items[i])
            {
                case DistanceItem d: DrawDistance(dc, frame, d, false); break;
                case BoxItem box: DrawBox(dc, frame, box, !saving && i == _active && Current == Tool.Box); break;
                case GapItem g: DrawGaps(dc, frame, g.G, false); break;
                case AngleItem a: DrawAngle(dc, frame, a, false); break;
            }
        DrawGuides(dc, frame);
    }

    // --- line bits -----------------------------------------------------

    static Point Mid(Frame f, Pt p) => new(p.X - f.Bounds.X + 0.5, p.Y - f.Bounds.Y + 0.5);

    static void Line(DrawingContext dc, Frame frame, Pt a, Pt b, double edge, Brush? ink = null)
    {
        dc.DrawLine(new Pen(Halo, edge + 2), Mid(frame, a), Mid(frame, b));
        dc.DrawLine(new Pen(ink ?? Ink, edge), Mid(frame, a), Mid(frame, b));
    }

    static void Dot(DrawingContext dc, Frame frame, Pt p, double edge)
    {
        dc.DrawEllipse(Ink, new Pen(Brushes.White, edge), Mid(frame, p), 2.5 * edge, 2.5 * edge);
    }

    /// A little block of labelled numbers set at a point, each one registered as
    /// something to copy.
    void Values(DrawingContext dc, Frame frame, Point centre, double scale, params (string text, string value)[] values)
    {
        var cells = values.Select(v => Art.Text(v.text, 12 * scale, Art.White, true)).ToList();
        double padX = 6 * scale, padY = 3 * scale, gap = 3 * scale;
        double w = cells.Sum(t => t.Width + 2 * padX) + gap * (cells.Count - 1);
        double h = cells[0].Height + 2 * padY;

        // clamped so a row at the edge of its screen is still readable rather than cut off.
        double x = Math.Clamp(Math.Round(centre.X - w / 2), 0, Math.Max(0, frame.Bounds.Width - w));
        double y = Math.Clamp(Math.Round(centre.Y - h / 2), 0, Math.Max(0, frame.Bounds.Height - h));
        for (int i = 0; i < cells.Count; i++)
        {
            var r = new Rect(x, y, cells[i].Width + 2 * padX, h);
            dc.DrawRoundedRectangle(Art.Plate, null, r, 3 * scale, 3 * scale);
            dc.DrawText(cells[i], new Point(x + padX, y + padY));
            _labels.Add((r, values[i].value));
            x += r.Width + gap;
        }
    }

    /// A length as text in the chosen units, with the plain number kept beside it
    /// for copying.
    (string Text, string Value) Len(string prefix, double pixels, double scale)
        => (prefix + Gauge.Text(pixels, scale, Scaled), Gauge.Value(pixels, scale, Scaled));

    void DrawDistance(DrawingContext dc, Frame frame, DistanceItem d, bool live)
    {
        double scale = ScaleAt(d.A.X, d.A.Y);
        double edge = Math.Max(1, Math.Round(scale));
        var (dx, dy, len, deg) = Gauge.Distance(d.A, d.B);

        // the two legs, dashed, as a right triangle under the line.
        if (dx != 0 && dy != 0)
        {
            // The corner shares B's X and A's Y, so the dashed legs show the horizontal and
            // vertical runs. They are skipped for a level or upright line, where one leg would
            // have no length.
            var corner = new Pt(d.B.X, d.A.Y);
            var pen = new Pen(Thin, edge) { DashStyle = DashStyles.Dash };
            dc.DrawLine(pen, Mid(frame, d.A), Mid(frame, corner));
            dc.DrawLine(pen, Mid(frame, corner), Mid(frame, d.B));
        }
        Line(dc, frame, d.A, d.B, edge);
        Dot(dc, frame, d.A, edge); Dot(dc, frame, d.B, edge);

        var start = Mid(frame, d.A);
        var end = Mid(frame, d.B);
        var at = new Point((start.X + end.X) / 2, (start.Y + end.Y) / 2 - 16 * scale);
        Values(dc, frame, at, scale, Len("", len, scale), Len("↔ ", dx, scale), Len("↕ ", dy, scale), ("∠ " + Gauge.Degrees(deg), Gauge.Degrees(deg).TrimEnd('°')));
    }

    void DrawBox(DrawingContext dc, Frame frame, BoxItem item, bool active)
    {
        var r = item.R;
        var f = frame.Bounds;
        double scale = ScaleAt(r.X, r.Y);
        double edge = Math.Max(1, Math.Round(scale));
        var box = new Rect(r.X - f.X, r.Y - f.Y, r.Width, r.Height);

        dc.DrawRectangle(Tint, null, box);
        dc.DrawRectangle(null, new Pen(Halo, edge + 2), Rect.Inflate(box, edge / 2, edge / 2));
        dc.DrawRectangle(null, new Pen(Ink, edge), Rect.Inflate(box, edge / 2, edge / 2));

        if (active)
        {
            double h = Math.Round(3.5 * scale);
            foreach (var (hx, hy) in HandlePoints(r))
                dc.DrawRectangle(Brushes.White, new Pen(Ink, edge), new Rect(hx - f.X - h + 0.5, hy - f.Y - h + 0.5, h * 2, h * 2));
        }

        var readout = Len("W ", r.Width, scale);
        // the W×H row sits above the box, or below it when there is no room, so neither
        // reading ever lands off screen on a box drawn near the top of the capture.
        double at = box.Top - 16 * scale < 0 ? box.Top + 16 * scale : box.Top - 16 * scale;
        Values(dc, frame, new Point(box.Left + box.Width / 2, at), scale,
            readout, Len("H ", r.Height, scale));
    }

    void DrawGaps(DrawingContext dc, Frame frame, Gaps g, bool live)
    {
        var b = frame.Bounds;
        double scale = ScaleAt(g.X, g.Y);
        double edge = Math.Max(1, Math.Round(scale));
        double ax = g.X - b.X, ay = g.Y - b.Y;

        // sizes, both axes, from the two visible edges of the gap as they stand.
        var left = new Point(ax - g.Left, ay + 0.5);
        // Left and up are measured back from the aim pixel's near side, while right and down add 1
        // to reach the far side of the last gap pixel. Both ticks therefore land on pixel
        // boundaries.
        var right = new Point(ax + g.Right + 1, ay + 0.5);
        var up = new Point(ax + 0.5, ay - g.Up);
        var down = new Point(ax + 0.5, ay + g.Down + 1);
        foreach (var (p, q) in new[] { (left, right), (up, down) })
        {
            dc.DrawLine(new Pen(Halo, edge + 2), p, q);
            dc.DrawLine(new Pen(Ink, edge), p, q);
        }
        double t = 5 * scale;
        foreach (var p in new[] { left, right })
        {
            dc.DrawLine(new Pen(Halo, edge + 2), new Point(p.X, p.Y - t), new Point(p.X, p.Y + t));
            dc.DrawLine(new Pen(Ink, edge), new Point(p.X, p.Y - t), new Point(p.X, p.Y + t));
        }
        foreach (var p in new[] { up, down })
        {
            dc.DrawLine(new Pen(Halo, edge + 2), new Point(p.X - t, p.Y), new Point(p.X + t, p.Y));
            dc.DrawLine(new Pen(Ink, edge), new Point(p.X - t, p.Y), new Point(p.X + t, p.Y));
        }

        // the gap's own size, set just above its centre, with the full row of all four
        // edge distances only while the tool is following the aim.
        var at = new Point(ax, ay - (live ? 30 * scale : 16 * scale));
        Values(dc, frame, at, scale, Len("↔ ", g.Width, scale), Len("↕ ", g.Height, scale));
        // The second row sits a further 26 px, scaled, above the first and lists the four
        // distances from the aim to each edge.
        if (live) Values(dc, frame, new Point(ax, ay - 30 * scale - 26 * scale), scale, Len("← ", g.Left, scale), Len("→ ", g.Right, scale), Len("↑ ", g.Up, scale), Len("↓ ", g.Down, scale));
    }

    void DrawAngle(DrawingContext dc, Frame frame, AngleItem a, bool live)
    {
        double scale = ScaleAt(a.V.X, a.V.Y);
        double edge = Math.Max(1, Math.Round(scale));
        Line(dc, frame, a.V, a.A, edge);
        Line(dc, frame, a.V, a.B, edge);
        Dot(dc, frame, a.A, edge); Dot(dc, frame, a.B, edge); Dot(dc, frame, a.V, edge);

        double deg = Gauge.Angle(a.A, a.V, a.B);
        var v = Mid(frame, a.V);
        double r = 26 * scale;
        double da = Math.Atan2(a.A.Y - a.V.Y, a.A.X - a.V.X);
        double db = Math.Atan2(a.B.Y - a.V.Y, a.B.X - a.V.X);
        // The arc is skipped for an angle near zero or a zero-length arm. In those cases the arm's
        // direction from Atan2 means nothing.
        if (deg > 0.05 && a.A != a.V && a.B != a.V)
        {
            var p = new Point(v.X + r * Math.Cos(da), v.Y + r * Math.Sin(da));
            var q = new Point(v.X + r * Math.Cos(db), v.Y + r * Math.Sin(db));
            // the sweep runs the way round the smaller angle does.
            double sweep = db - da;
            while (sweep <= -Math.PI) sweep += 2 * Math.PI;
            while (sweep > Math.PI) sweep -= 2 * Math.PI;
            var geometry = new StreamGeometry();
            using (var gc = geometry.Open())
            {
                gc.BeginFigure(p, false, false);
                gc.ArcTo(q, new Size(r, r), 0, false, sweep > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
            }
            dc.DrawGeometry(null, new Pen(Ink, edge), geometry);
        }

        // the label sits on the bisector of the two arms, taken from the sum of their
        // unit vectors.
        double half = Math.Atan2(Math.Sin(da) + Math.Sin(db), Math.Cos(da) + Math.Cos(db));
        var label = $"∠ {Gauge.Degrees(deg)}";
        Values(dc, frame, new Point(v.X + (r + 30 * scale) * Math.Cos(half), v.Y + (r + 22 * scale) * Math.Sin(half)),
            scale, (label, Gauge.Degrees(deg).TrimEnd('°')));
    }

    void DrawGuides(DrawingContext dc, Frame frame)
    {
        var b = frame.Bounds;
        foreach (bool vertical in new[] { true, false })
        {
            // Duplicate positions are dropped and the rest sorted, so two guides on one pixel
            // never show a 0 px spacing.
            var here = Items.OfType<GuideItem>().Where(g => g.Vertical == vertical).Select(g => g.Pos).Distinct().Order().ToList();
            for (int i = 0; i < here.Count; i++)
            {
                // Each guide takes the monitor under it, at the aim's other coordinate clamped
                // into the frame. The line then spans that monitor only and uses its scale.
                var monitor = vertical ? frame.MonitorAt(here[i], Math.Clamp(Aim.Y, b.Y, b.Bottom - 1))
                                       : frame.MonitorAt(Math.Clamp(Aim.X, b.X, b.Right - 1), here[i]);
                var rect = monitor.Bounds;
                double scale = monitor.Scale;
                double edge = Math.Max(1, Math.Round(scale));
                var pen = new Pen(GuideInk, edge);

                double p = here[i] - (vertical ? b.X : b.Y) + 0.5;
                if (vertical) dc.DrawLine(pen, new Point(p, rect.Y - b.Y), new Point(p, rect.Bottom - b.Y));
                else dc.DrawLine(pen, new Point(rect.X - b.X, p), new Point(rect.Right - b.X, p));

                // the distance to the previous guide along, set between them.
                if (i == 0) continue;
                double prev = here[i - 1] - (vertical ? b.X : b.Y) + 0.5;
                int gap = here[i] - here[i - 1];
                // The spacing marker sits a third of the way across the monitor, away from the
                // panel near its top left.
                double off = vertical ? rect.Y - b.Y + rect.Height / 3.0 : rect.X - b.X + rect.Width / 3.0;
                var distPen = new Pen(GuideInk, edge) { DashStyle = DashStyles.Dot };
                if (vertical)
                {
                    dc.DrawLine(distPen, new Point(prev, off), new Point(p, off));
                    Values(dc, frame, new Point((prev + p) / 2, off - 14 * scale), scale, Len("", gap, scale));
                }
                else
                {
                    dc.DrawLine(distPen, new Point(off, prev), new Point(off, p));
                    Values(dc, frame, new Point(off + 40 * scale, (prev + p) / 2), scale, Len("", gap, scale));
                }
            }
        }
    }

    /// The spacing between every pair of adjacent <see cref="GuideItem"/>s of one
    /// axis, in captured pixels. <paramref name="vertical"/> picks the axis, false is
    /// horizontal guides.
    public List<int> GuideSpacings(bool vertical)
    {
        var guides = Items.OfType<GuideItem>().Where(g => g.Vertical == vertical).Select(g => g.Pos).Distinct().Order().ToList();
        // Positions are deduplicated and sorted as in DrawGuides. Guides at 10, 40 and 100 give
        // [30, 60], and fewer than two guides give an empty list.
        return guides.Skip(1).Select((p, i) => p - guides[i]).ToList();
    }
}
