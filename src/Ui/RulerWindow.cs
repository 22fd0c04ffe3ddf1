using System;
using Swatch.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using POINT = Swatch.Core.Native.POINT;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace Swatch.Ui;

/// <summary>The on-screen ruler. One window the size of the readout it draws, so the frosted panel around it is nothing more than the window's own background. The window's bounds are kept in device pixels, because that is what the measurement is in.</summary>
public sealed class RulerWindow : Window
{
    /// <summary>
    /// The ruler most recently constructed; cleared on close only if it is still this window, so
    /// closing an older ruler never clears a newer one.
    /// </summary>
    public static RulerWindow? Instance { get; private set; }

    /// <summary>
    /// Device pixels along the ruler's axis; never below 60, and clamped to 20000 by Resize.
    /// </summary>
    public int Length { get; private set; }
    public bool Vertical { get; private set; }
    public bool Scaled { get; set; }
    /// <summary>The window's bounds in device pixels. <c>Left</c>/<c>Top</c> are DIPs and cannot say where a window on a monitor at 1.75 scale actually sits, and the maths is all in device pixels.</summary>
    public PixelRect Bounds { get; private set; }

    /// <summary>Raised after every move, resize, rotation or change of units; the host persists.</summary>
    public event Action? Changed;
    /// <summary>Undoes the monitor's DPI scale, so one unit of the face is one device pixel.</summary>
    private readonly ScaleTransform _unscale = new(1, 1);

    /// <summary>Where the cursor is across the ruler, in pixels, or negative for the readout on its own. Kept on the window because the face draws it and the mouse is captured by the window, not by a child that could move it.</summary>
    public int Mark { get; private set; } = -1;

    public RulerWindow(int length, bool vertical, bool scaled)
    {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ShowInTaskbar = false; Topmost = true; ResizeMode = ResizeMode.NoResize; Title = "Swatch ruler";
        UseLayoutRounding = false;     // the face positions things at .5 offsets for crisp hairlines; rounding the layout would move them

        // Floor of 60 so there is always room for the grip and the readout.
        Length = Math.Max(60, length);
        Vertical = vertical;
        Scaled = scaled;

        _face = new Face(this) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, LayoutTransform = _unscale };
        Content = _face;
        Cursor = System.Windows.Input.Cursors.SizeAll;

        MouseLeftButtonDown += (_, e) =>
        {
            // A double click turns the ruler instead of starting a drag.
            if (e.ClickCount >= 2) { Rotate(); return; }
            Native.GetCursorPos(out _grabCursor);
            // A press within Grip pixels of the far end resizes; anywhere else drags. The grab
            // position and bounds are kept so each move is an offset from them, not an
            // accumulation of small steps.
            _grabRect = Bounds; _resizing = AlongOf(_grabCursor) >= Length - Grip; _dragging = !_resizing;
            CaptureMouse();
        };
        // Cursor position is read in device pixels from the system rather than from the event, so
        // it matches Bounds. Mark is -1 whenever the cursor is off the ruler's length, e.g. a
        // cursor at 610 on a 600-long ruler shows no mark.
        MouseMove += (_, _) => { Native.GetCursorPos(out POINT p); if (_dragging) Place(_grabRect.X + p.X - _grabCursor.X, _grabRect.Y + p.Y - _grabCursor.Y); else if (_resizing) Resize(Vertical ? _grabRect.Height + p.Y - _grabCursor.Y : _grabRect.Width + p.X - _grabCursor.X); var a = AlongOf(p); Mark = a >= 0 && a < Length ? a : -1; Cursor = _dragging || !(_resizing || a >= Length - Grip) ? System.Windows.Input.Cursors.SizeAll : Vertical ? System.Windows.Input.Cursors.SizeNS : System.Windows.Input.Cursors.SizeWE; _face.InvalidateVisual(); };
        MouseLeftButtonUp += (_, _) => {
            _dragging = _resizing = false; ReleaseMouseCapture();
            // Raised once at release, not on every move, so the host persists one change per
            // gesture.
            Changed?.Invoke();
        };
        // While the mouse is captured the mark keeps tracking, so it is only cleared when no
        // gesture is in progress.
        MouseLeave += (_, _) => { if (!_dragging && !_resizing) { Mark = -1; _face.InvalidateVisual(); } };
        KeyDown += (_, e) => Press(e.Key, Keyboard.Modifiers);

        var menu = new ContextMenu();
        Item(menu, "Turn (R)", Rotate);
        Item(menu, "Real pixels / scaled units (U)", () => { Scaled = !Scaled; _face.InvalidateVisual(); Changed?.Invoke(); });
        Item(menu, "Close (Esc)", Close);
        ContextMenu = menu;

        Closed += (_, _) => { if (ReferenceEquals(Instance, this)) Instance = null; };
        Instance = this;
    }

    private readonly Face _face;
    private bool _dragging, _resizing;
    private POINT _grabCursor;
    private PixelRect _grabRect;

    /// <summary>
    /// Grip and thickness follow the monitor's scale, e.g. 58 at 1.75 gives a 102-pixel-thick
    /// ruler.
    /// </summary>
    private int Grip => (int)Math.Round(14 * Scale);
    public int Thickness => (int)Math.Round(58 * Scale);
    /// <summary>
    /// The scale of the monitor under the ruler's centre, so a ruler spanning two monitors takes
    /// the one holding most of its middle.
    /// </summary>
    private double Scale => Screens.At(Screens.All(), Bounds.X + Bounds.Width / 2, Bounds.Y + Bounds.Height / 2).Scale;

    private int AlongOf(POINT p) => Vertical ? p.Y - Bounds.Y : p.X - Bounds.X;

    /// <summary>Shown on first use, at the middle of the monitor under the cursor; placed from <see cref="Bounds"/>, which is in device pixels, so the first frame is in the right place too.</summary>
    public void ShowAtCursor()
    {
        POINT c = Screens.Cursor();
        PixelRect m = Screens.At(Screens.All(), c.X, c.Y).Bounds;
        Bounds = new PixelRect(m.X + m.Width / 2, m.Y + m.Height / 2, 1, 1);
        // Keeps 40 pixels of margin, e.g. a 1920-wide monitor caps a horizontal ruler at 1880;
        // this can bring Length below 60.
        Length = Math.Min(Length, (Vertical ? m.Height : m.Width) - 40);
        int t = Thickness;
        (int w, int h) = Vertical ? (t, Length) : (Length, t);
        // A handle is needed before Apply can position the window; without it Apply only stores
        // Bounds.
        new WindowInteropHelper(this).EnsureHandle();
        Apply(new PixelRect(m.X + (m.Width - w) / 2, m.Y + (m.Height - h) / 2, w, h));
        Show();
        // Applied again now that the window is shown, so the DPI is read from the monitor it is on.
        Apply(Bounds);
        Activate();
    }

    /// <summary>Every write to the window goes through here so the pixel bounds and the WPF window stay in step; the face's transform undoes the monitor's DPI scale so one unit of the face is one device pixel.</summary>
    private void Apply(PixelRect r)
    {
        Bounds = r;
        // Before the handle exists only Bounds is stored.
        nint h = new WindowInteropHelper(this).Handle; if (h == 0) return;
        // SWP_NOACTIVATE, so moving or resizing the ruler does not take focus from another window.
        Native.SetWindowPos(h, Native.HWND_TOPMOST, r.X, r.Y, r.Width, r.Height, Native.SWP_NOACTIVATE);
        // The DPI of the monitor the window is on; the face is scaled by its inverse so 1 unit is
        // 1 device pixel, e.g. 1/1.5 at 150%.
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        _unscale.ScaleX = _unscale.ScaleY = 1.0 / dpi;
        _face.Width = r.Width; _face.Height = r.Height;
        _face.InvalidateVisual();
    }

    /// <summary>Re-reads the scale of whichever monitor the ruler ended up on.</summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Deferred so Thickness and the unscale transform are recomputed after WPF has taken the
        // new DPI.
        Dispatcher.BeginInvoke(() => Resize(Length));     // after layout has the new metrics; the same size in new pixels
    }

    /// <summary>Moves the ruler to a position in device pixels, keeping its size.</summary>
    public void Place(int x, int y) => Apply(new PixelRect(x, y, Bounds.Width, Bounds.Height));

    /// <summary>Resizes along the ruler's own axis, about its own corner.</summary>
    public void Resize(int length) { Length = Math.Clamp(length, 60, 20000); int t = Thickness; Apply(Vertical ? new PixelRect(Bounds.X, Bounds.Y, t, Length) : new PixelRect(Bounds.X, Bounds.Y, Length, t)); }

    /// <summary>
    /// Resize swaps width and height because Thickness goes on the new cross axis.
    /// </summary>
    public void Rotate() { Vertical = !Vertical; Resize(Length); Changed?.Invoke(); }

    public void Press(Key key, ModifierKeys mods)
    {
        // Ctrl moves or resizes by 10 pixels instead of 1.
        int step = (mods & ModifierKeys.Control) != 0 ? 10 : 1;
        int dx = key == Key.Right ? step : key == Key.Left ? -step : 0, dy = key == Key.Down ? step : key == Key.Up ? -step : 0;
        if (dx != 0 || dy != 0)
        {
            // Shift resizes along the ruler's axis only; the cross-axis arrow keys do nothing
            // while resizing.
            if ((mods & ModifierKeys.Shift) != 0) Resize(Length + (Vertical ? dy : dx));
            else Place(Bounds.X + dx, Bounds.Y + dy);
            Changed?.Invoke();
        }
        else if (key == Key.R) Rotate();
        else if (key == Key.U) { Scaled = !Scaled; _face.InvalidateVisual(); Changed?.Invoke(); }
        else if (key == Key.Escape) Close();
    }

    private static void Item(ContextMenu m, string text, Action act) { var i = new MenuItem { Header = text }; i.Click += (_, _) => act(); m.Items.Add(i); }

    /// <summary>Draws the ruler from the stored pixel bounds; every length, offset and mark is in pixels.</summary>
    private sealed class Face : FrameworkElement
    {
        private readonly RulerWindow _ruler;
        public Face(RulerWindow ruler)
        {
            _ruler = ruler;
        }
        protected override void OnRender(DrawingContext dc)
        {
            double s = _ruler.Scale, w = _ruler.Bounds.Width, h = _ruler.Bounds.Height;
            int len = _ruler.Length; double thick = _ruler.Vertical ? _ruler.Bounds.Width : _ruler.Bounds.Height;
            var panel = new SolidColorBrush(Kit.Panel.Color) { Opacity = 0.8 };
            var fg = new SolidColorBrush(Kit.Fg.Color);
            var dim = new SolidColorBrush(Kit.Dim.Color);
            // The window is only as wide as the ruler, so the panel is the background; the rim outlines the window rectangle itself.
            dc.DrawRectangle(panel, null, new Rect(0, 0, w, h));
            dc.DrawRectangle(null, new Pen(new SolidColorBrush(Kit.Accent.Color), 1), new Rect(0.5, 0.5, w - 1, h - 1));

            // In scaled units a tick is every s device pixels, so at 1.5 the 100 label sits at
            // pixel 150; Floor plus .5 keeps each hairline on a pixel centre.
            double per = _ruler.Scaled ? s : 1;    // pixels per tick
            int step = 2;
            Pen major = new(fg, 1), minor = new(dim, 1);

            // Ticks every 2 units; every 10th is longer and drawn with the foreground pen, every
            // 50th longer again and labelled, except 0.
            for (int i = 0; i * per < len; i += step) { double off = Math.Floor(i * per) + .5; double tick = i % 50 == 0 ? thick * .42 : i % 10 == 0 ? thick * .28 : thick * .14; if (_ruler.Vertical) dc.DrawLine(i % 10 == 0 ? major : minor, new Point(0, off), new Point(tick, off)); else dc.DrawLine(i % 10 == 0 ? major : minor, new Point(off, 0), new Point(off, tick)); if (i % 50 == 0 && i > 0) { var lb = Art.Text(i.ToString(), 10.5 * s, fg, false); if (_ruler.Vertical) dc.DrawText(lb, new Point(thick * .46, off - lb.Height / 2)); else dc.DrawText(lb, new Point(off - lb.Width / 2, thick * .44)); } }

            string total = Gauge.Text(len, s, _ruler.Scaled);
            // The mark line grows with the scale but is never thinner than 1 pixel; the readout
            // then reads "mark of total".
            if (_ruler.Mark >= 0) { var live = new Pen(new SolidColorBrush(Kit.Accent.Color), Math.Max(1, Math.Round(s))); double m0 = _ruler.Mark + .5; if (_ruler.Vertical) dc.DrawLine(live, new Point(0, m0), new Point(w, m0)); else dc.DrawLine(live, new Point(m0, 0), new Point(m0, h)); total = Gauge.Text(_ruler.Mark, s, _ruler.Scaled) + "   of   " + total; }
            var txt = Art.Text(total, 11 * s, fg, true);
            // Vertical text is turned 90 degrees about the origin, so x runs down the ruler and y
            // is negative across it.
            if (_ruler.Vertical) { dc.PushTransform(new RotateTransform(90, 0, 0)); dc.DrawText(txt, new Point(8 * s + 30 * s, -w + 3 * s)); dc.Pop(); }
            else dc.DrawText(txt, new Point(8 * s, h - txt.Height - 3 * s));

            var grip = new Pen(dim, Math.Max(1, Math.Round(s)));
            // Three grip lines 3 scaled units apart near the far end, inside the Grip zone that
            // starts a resize.
            for (int i = 0; i < 3; i++) { double t = len - (4 + i * 3) * s; if (_ruler.Vertical) dc.DrawLine(grip, new Point(w * .55, t), new Point(w - 6 * s, t)); else dc.DrawLine(grip, new Point(t, h * .55), new Point(t, h - 6 * s)); }
        }
    }
}
