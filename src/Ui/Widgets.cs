/*
 * WPF building blocks for the pages. A dropdown picker keeps a list of (name, long) options and
 * shows the chosen one's name. A table is a star-column grid that SetRows clears and rebuilds on
 * each call, with an optional header, an empty-state line and clickable rows. An abstract page
 * base class is defined here too. A borderless toast window never takes focus, sits near the
 * bottom centre of the monitor under the cursor and closes itself. A static field keeps at most
 * one toast open at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Swatch.Core;

namespace Swatch.Ui;

/// <summary>
/// A click anywhere on the border opens the popup below it. Clicking an item closes the popup,
/// selects that item and raises Picked. Calling Select from code does not raise Picked.
/// </summary>
public sealed class Picker : Border {
    readonly TextBlock _text = Kit.T("");
    /// <summary>
    /// StaysOpen = false makes a click outside the popup close it.
    /// </summary>
    readonly Popup _popup = new() { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom, VerticalOffset = 4 };
    readonly StackPanel _list = new();

    public long Value { get; private set; }
    public event Action<long>? Picked;

    /// <summary>
    /// Options keep their given order. If two share a value, Select shows the name of the first
    /// one.
    /// </summary>
    List<(string Name, long Value)> _options = new();

    public Picker(double width = 220) {
        Width = width; HorizontalAlignment = HorizontalAlignment.Left;
        Background = Kit.Panel; BorderBrush = Kit.Line; BorderThickness = new Thickness(1); CornerRadius = new CornerRadius(6);
        Padding = new Thickness(10, 6, 8, 6); Cursor = Cursors.Hand;
        var chevron = new TextBlock { Text = "\uE70D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Foreground = Kit.Dim, VerticalAlignment = VerticalAlignment.Center };
        var dock = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        dock.Children.Add(chevron);
        dock.Children.Add(_text);
        Child = dock;

        _popup.PlacementTarget = this;
        _popup.Child = new Border {
            Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(4),
            MinWidth = width,
            Child = new ScrollViewer { MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list }
        };

        MouseLeftButtonUp += (_, _) => _popup.IsOpen = true;
    }

    /// <summary>
    /// The item visuals are rebuilt from scratch. Each item's handler captures its own value.
    /// </summary>
    public void SetOptions(IEnumerable<(string Name, long Value)> options, long? select = null) {
        _options = options.ToList();
        _list.Children.Clear();
        foreach (var (name, value) in _options) {
            var item = new Border { Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(4), Background = Brushes.Transparent, Child = Kit.T(name) };
            item.MouseEnter += (_, _) => item.Background = Kit.Panel2;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            // Handled stops the mouse-up from bubbling further. Select runs before Picked, so
            // handlers already see the new Value.
            item.MouseLeftButtonUp += (_, e) => { e.Handled = true; _popup.IsOpen = false; Select(value); Picked?.Invoke(value); };
            _list.Children.Add(item);
        }
        // An explicit selection wins; otherwise the current Value is kept if it is still offered,
        // else the first option is used. Example: options (A,1),(B,2) with Value 5 and no select
        // gives Select(1). With no options at all, the default tuple gives Select(0).
        var want = select ?? Value;
        Select(_options.Any(o => o.Value == want) ? want : _options.FirstOrDefault().Value);
    }

    /// <summary>
    /// Value is stored even if no option matches. The text then becomes "" because the default
    /// tuple's Name is null.
    /// </summary>
    public void Select(long value) {
        Value = value;
        _text.Text = _options.FirstOrDefault(o => o.Value == value).Name ?? "";
    }
}

/// Plain columnar grid with an optional empty state and click handling per row.
public sealed class Table : Grid {
    readonly (string Name, double Width, bool Right)[] _cols;
    public Table(params (string Name, double Width, bool Right)[] cols) {
        _cols = cols;
        // Widths are star weights, not pixels. Widths 2 and 1 give two thirds and one third of the
        // space.
        foreach (var c in cols) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
        // Shows the empty-state message until real rows arrive.
        SetRows(Array.Empty<string[]>(), null);
    }

    /// <summary>
    /// Grid row 0 is the header, and data row r goes to grid row r + 1. When the color callback
    /// returns null, the first column falls back to Fg and the others to Dim.
    /// </summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.", Action<int>? click = null, bool wrap = false) {
        Children.Clear();
        RowDefinitions.Clear();
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // If every column name is "", no header is drawn, but row 0 still exists as an empty Auto
        // row.
        if (_cols.Any(c => c.Name != "")) {
            for (int c = 0; c < _cols.Length; c++) Add(Kit.T(_cols[c].Name, 11.5, Kit.Dim, bold: true), 0, c, 0, 8);
            var line = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            SetColumnSpan(line, _cols.Length);
            Children.Add(line);
        }
        // The empty message spans all columns in grid row 1, and the method stops there.
        if (rows.Count == 0) {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var t = Kit.T(empty, 12.5, Kit.Faint, italic: true);
            t.Margin = new Thickness(0, 10, 0, 4);
            SetRow(t, 1); SetColumnSpan(t, _cols.Length);
            Children.Add(t);
            return;
        }
        for (var r = 0; r < rows.Count; r++) {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (click is not null) {
                // A transparent full-width border with negative margins widens the hover and click
                // area past the cells. It is added before the cell texts, so it lies beneath them.
                var hit = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(4), Margin = new Thickness(-6, 3, -6, -4), Cursor = Cursors.Hand };
                // Copying r gives each handler its own row index instead of the loop variable.
                var row = r;
                hit.MouseEnter += (_, _) => hit.Background = Kit.Panel2;
                hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
                hit.MouseLeftButtonUp += (_, _) => click(row);
                SetRow(hit, r + 1); SetColumnSpan(hit, _cols.Length);
                Children.Add(hit);
            }
            // Cells beyond the column count are dropped. Short rows simply leave their trailing
            // columns blank.
            for (var c = 0; c < _cols.Length && c < rows[r].Length; c++) {
                var text = rows[r][c];
                var brush = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);
                var t = Kit.T(text, 12.5, brush, wrap: wrap);
                // With a click handler, the texts ignore hits so the row border under them
                // receives the click.
                t.IsHitTestVisible = click is null;
                Add(t, r + 1, c, 7, 0);
            }
        }
    }

    void Add(TextBlock t, int row, int col, double top, double bottom) {
        // Only columns after the first get an 8-unit left gap.
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        SetRow(t, row); SetColumn(t, col);
        Children.Add(t);
    }
}

/// <summary>
/// Pages supply a Title and may override Shown, which does nothing by default.
/// </summary>
public abstract class PageBase : UserControl {
    public abstract string Title { get; }
    public virtual void Shown() { }
}

public sealed class Toast : Window {
    /// <summary>
    /// Holds the single toast currently open, so a new toast can close the previous one.
    /// </summary>
    static Toast? _showing;
    /// <summary>
    /// Runs only after the toast is positioned, then closes it 1.8 seconds later.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1.8) };

    Toast(Rgb c, string text, string caption) {
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ShowInTaskbar = false; ShowActivated = false; Topmost = true; Focusable = false;
        SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.NoResize; Title = "Swatch";

        var swatch = Kit.Chip(c, 40);
        swatch.Margin = new Thickness(0, 0, 12, 0);
        var label = Kit.T(text, 15, Kit.Fg, bold: true);
        label.FontFamily = Kit.Mono;
        label.MaxWidth = 420;
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(swatch);
        body.Children.Add(Kit.Stack(1, label, Kit.T(caption, 11.5, Kit.Dim)));
        Content = new Border {
            Background = Kit.Panel, BorderBrush = Kit.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 18, 10), Margin = new Thickness(10),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = .35 },
            Child = body
        };
        _timer.Tick += (_, _) => Close();
        // Clears the static field only if a newer toast has not already replaced this one.
        Closed += (_, _) => { _timer.Stop(); if (_showing == this) _showing = null; };
    }

    public static void Show(Rgb c, string text, string caption = "Copied") {
        _showing?.Close();
        var toast = _showing = new Toast(c, text, caption);
        var handle = new System.Windows.Interop.WindowInteropHelper(toast).EnsureHandle();
        // WS_EX_NOACTIVATE keeps the toast from taking focus. WS_EX_TOOLWINDOW keeps it out of the
        // taskbar and Alt+Tab.
        Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE, Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE) | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
        var p = Screens.Cursor();
        var screens = Screens.All();
        var mon = Screens.At(screens, p.X, p.Y);
        // A rough first placement on the target monitor gives the window that monitor's DPI before
        // it is shown. Opacity 0 hides the later jump.
        Native.SetWindowPos(handle, 0, mon.Bounds.X + mon.Bounds.Width / 2, mon.Bounds.Bottom - 10, 0, 0, Native.SWP_NOACTIVATE | Native.SWP_NOSIZE | Native.SWP_NOZORDER);
        toast.Opacity = 0; toast.Show();
        // DPI scaling can differ per monitor, so lay out first and then move it.
        toast.Dispatcher.BeginInvoke(() => {
            if (!Native.GetWindowRect(handle, out var r)) return;
            var w = r.Right - r.Left; var h = r.Bottom - r.Top;
            // Centres the toast horizontally and lifts it 70 pixels, scaled, above the monitor's
            // bottom edge. Example: X 0, width 1920, toast width 300 gives x 810; with Bottom
            // 1080, height 80 and Scale 1.5, y is 1080 − 80 − 105 = 895.
            Native.SetWindowPos(handle, Native.HWND_TOPMOST, mon.Bounds.X + (mon.Bounds.Width - w) / 2, mon.Bounds.Bottom - h - (int)(70 * mon.Scale), 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
            toast.Opacity = 1;
            toast._timer.Start();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
