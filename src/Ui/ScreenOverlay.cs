/*
 * ScreenOverlay is a borderless, topmost window that shows a frozen capture of the desktop while
 * subclasses draw over it through Render. Open stores the frame, places the window over the frame
 * bounds, sets the aim to the cursor and raises Drawn once drawing settles. Shut hides the window
 * and clears the frame. Mouse and key events read the screen cursor and pass through Down, Move,
 * Up, Wheel and Press, which clamp the aim, call the virtual hooks and redraw; Down, Up and Press
 * check the frame again so a hook that clears it skips the redraw. Testing skips focusing, moving
 * the cursor and cancelling on deactivation, and Snapshot renders the overlay to a bitmap without
 * showing it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Swatch.Core;
using Frame = Swatch.Core.Frame;

namespace Swatch.Ui;

/// <summary>
/// The freeze-screen picker surface.
///
/// The window covers the virtual desktop in physical pixels and scales its own content down by the desktop DPI,
/// so DIPs and device pixels coincide regardless of the monitor's scale setting.
/// </summary>
public abstract class ScreenOverlay : Window
{
    /// <summary>
    /// The picture shows the captured image at its own pixel size beneath the surface.
    /// </summary>
    readonly Image _picture;
    readonly Surface _surface;
    readonly Grid _root;
    /// <summary>
    /// Place sets this scale to 1 over the DPI scale, so one layout unit draws as one device pixel.
    /// </summary>
    readonly ScaleTransform _unscale;

    /// <summary>
    /// Frame is null while the overlay is closed, and every public input entry point returns early
    /// in that state.
    /// </summary>
    public Frame? Frame { get; private set; }
    /// <summary>
    /// Aim is in virtual-desktop pixels and, after clamping, always lies inside Frame.Bounds.
    /// </summary>
    public Pt Aim { get; protected set; }
    public bool Testing { get; set; }

    protected ScreenOverlay(string title)
    {
        // With no stretch and top-left alignment, image pixel (0,0) sits at the window's corner.
        _picture = new Image { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        _picture.SnapsToDevicePixels = true;
        _surface = new Surface(this);
        _root = new Grid { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        _unscale = new ScaleTransform(1, 1);

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Black;
        Title = title;
        Cursor = System.Windows.Input.Cursors.Cross;
        UseLayoutRounding = false;
        // Nearest-neighbour sampling keeps pixel edges hard if any scaling happens.
        RenderOptions.SetBitmapScalingMode(_picture, BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetBitmapScalingMode(_surface, BitmapScalingMode.NearestNeighbor);
        _root.LayoutTransform = _unscale;
        _root.Children.Add(_picture);
        _root.Children.Add(_surface);
        Content = _root;

        MouseDown += HandleMouseDown;
        MouseMove += HandleMouseMove;
        MouseUp += HandleMouseUp;
        MouseWheel += HandleMouseWheel;
        PreviewKeyDown += HandleKeyDown;
        Deactivated += HandleDeactivated;

        // Force the native window (and its HWND) into existence now.
        new WindowInteropHelper(this).EnsureHandle();
    }

    /// <summary>
    /// The base hooks do nothing. Before OnDown, OnMove and OnUp run, Aim has already been clamped
    /// to the event point.
    /// </summary>
    protected virtual void OnDown(bool right, System.Windows.Input.ModifierKeys mods)
    {
    }

    protected virtual void OnMove(System.Windows.Input.ModifierKeys mods)
    {
    }

    protected virtual void OnUp(System.Windows.Input.ModifierKeys mods)
    {
    }

    protected virtual void OnWheel(int delta)
    {
    }

    protected virtual void OnKey(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys mods)
    {
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Place is queued on the dispatcher instead of running inside the DPI change.
        Dispatcher.BeginInvoke(Place);
    }

    /// <summary>
    /// SetWindowPos places the window on the frame bounds in physical pixels without activating it.
    /// The root is then sized in pixels and unscaled by the window's DPI, so at 150% a 3840px root
    /// is scaled to 2560 DIPs, which covers 3840 device pixels.
    /// </summary>
    void Place()
    {
        if (Frame is null)
        {
            return;
        }
        PixelRect b = Frame.Bounds;
        Native.SetWindowPos(new WindowInteropHelper(this).Handle, Native.HWND_TOPMOST, b.X, b.Y, b.Width, b.Height,
            Native.SWP_NOACTIVATE);
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        _unscale.ScaleX = _unscale.ScaleY = 1.0 / scale;
        _root.Width = b.Width;
        _root.Height = b.Height;
    }

    protected void Open(Frame frame)
    {
        Frame = frame;
        _picture.Source = frame.Image.ToBitmap();
        _surface.Width = frame.Bounds.Width;
        _surface.Height = frame.Bounds.Height;
        Place();
        Show();
        // Place runs again after Show, so the scale is recomputed from the DPI that the shown
        // window reports.
        Place();
        if (!Testing)
        {
            Activate();
            Native.SetForegroundWindow(new WindowInteropHelper(this).Handle);
            Focus();
        }
        Native.POINT c = Screens.Cursor();
        // The first aim is the raw cursor position, not clamped.
        Aim = new Pt(c.X, c.Y);
        Redraw();
        // At ContextIdle priority the callback runs after pending layout and render work, so Drawn
        // fires after the first paint.
        Dispatcher.BeginInvoke(() => Drawn?.Invoke(), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>Raised on the dispatcher once the overlay has been shown and drawn.</summary>
    public event Action? Drawn;

    protected void Shut()
    {
        // With Frame cleared, the input entry points do nothing and Surface draws nothing until
        // the next Open.
        Hide();
        _picture.Source = null;
        Frame = null;
    }

    /// <summary>
    /// Renders the current frame and overlay into a bitmap at virtual-desktop pixels. The overlay is never shown,
    /// focused or moved.
    /// </summary>
    internal BitmapSource Snapshot(Frame frame, Pt aim)
    {
        // Frame and Aim are set so that Render and ScaleAt see this frame. Frame is left null on
        // return, whatever it was before.
        Frame = frame;
        Aim = aim;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.DrawImage(frame.Image.ToBitmap(), new Rect(0, 0, frame.Bounds.Width, frame.Bounds.Height));
            Render(dc, frame);
        }
        // At 96 DPI the bitmap's pixels match the frame's pixels one to one.
        var bitmap = new RenderTargetBitmap(frame.Bounds.Width, frame.Bounds.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        Frame = null;
        return bitmap;
    }

    /// <summary>
    /// Only the surface is invalidated; the captured picture underneath is not redrawn.
    /// </summary>
    protected void Redraw() => _surface.InvalidateVisual();

    /// <summary>The DPI scale (1.25 = 125%) of the monitor under a point.</summary>
    public double ScaleAt(int x, int y) => Frame is null ? 1.0 : Frame.MonitorAt(x, y).Scale;

    protected void Nudge(int dx, int dy)
    {
        // Nudge clamps the shifted aim and moves the real cursor to match, unless Testing is set.
        // It does not redraw, so callers such as Press handle that.
        Aim = Clamp(Aim.X + dx, Aim.Y + dy);
        if (!Testing)
        {
            Native.SetCursorPos(Aim.X, Aim.Y);
        }
    }

    /// <summary>
    /// Render draws in frame pixels. Surface calls it on every repaint, and Snapshot calls it once
    /// onto the captured image.
    /// </summary>
    protected abstract void Render(DrawingContext dc, Frame frame);
    public abstract void Cancel();

    public void Down(int x, int y, bool right = false, System.Windows.Input.ModifierKeys mods = 0)
    {
        if (Frame is null)
        {
            return;
        }
        Aim = Clamp(x, y);
        OnDown(right, mods);
        if (Frame != null)
        {
            Redraw();
        }
    }

    public void Move(int x, int y, System.Windows.Input.ModifierKeys mods = 0)
    {
        if (Frame is null)
        {
            return;
        }
        Aim = Clamp(x, y);
        OnMove(mods);
        Redraw();
    }

    public void Up(int x, int y, System.Windows.Input.ModifierKeys mods = 0)
    {
        if (Frame is null)
        {
            return;
        }
        Aim = Clamp(x, y);
        OnUp(mods);
        if (Frame != null)
        {
            Redraw();
        }
    }

    public void Wheel(int delta)
    {
        if (Frame is null)
        {
            return;
        }
        OnWheel(delta);
        Redraw();
    }

    public void Press(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys mods = 0)
    {
        if (Frame is null)
        {
            return;
        }
        OnKey(key, mods);
        if (Frame != null)
        {
            Redraw();
        }
    }

    /// <summary>
    /// Right - 1 and Bottom - 1 are the last pixel inside the frame. Clamp assumes a frame is open.
    /// </summary>
    protected Pt Clamp(int x, int y) => new(Math.Clamp(x, Frame!.Bounds.X, Frame.Bounds.Right - 1), Math.Clamp(y, Frame.Bounds.Y, Frame.Bounds.Bottom - 1));

    void HandleMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The point comes from the screen cursor in desktop pixels, not from the event's position.
        Native.POINT c = Screens.Cursor();
        Down(c.X, c.Y, e.ChangedButton == System.Windows.Input.MouseButton.Right, System.Windows.Input.Keyboard.Modifiers);
    }

    void HandleMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        Native.POINT c = Screens.Cursor();
        Move(c.X, c.Y, System.Windows.Input.Keyboard.Modifiers);
    }

    void HandleMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only releases of the left button reach Up; other buttons are ignored on release.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
        {
            Native.POINT c = Screens.Cursor();
            Up(c.X, c.Y, System.Windows.Input.Keyboard.Modifiers);
        }
    }

    void HandleMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) => Wheel(e.Delta);

    void HandleKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        e.Handled = true;
        // All keys are marked handled. Alt combinations arrive as Key.System, with the real key in
        // SystemKey.
        Press(e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key, System.Windows.Input.Keyboard.Modifiers);
    }

    void HandleDeactivated(object sender, EventArgs e)
    {
        // Losing activation cancels an open pick unless Testing is set.
        if (IsVisible && Frame != null && !Testing)
        {
            Cancel();
        }
    }

    /// <summary>
    /// The surface paints the subclass drawing above the picture by calling Render with the current
    /// frame whenever Redraw invalidates it.
    /// </summary>
    sealed class Surface : FrameworkElement
    {
        ScreenOverlay _owner;

        public Surface(ScreenOverlay o) => _owner = o;

        protected override void OnRender(DrawingContext dc)
        {
            Frame? f = _owner.Frame;
            if (f != null)
            {
                _owner.Render(dc, f);
            }
        }
    }
}
