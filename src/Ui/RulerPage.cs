/*
 * Builds the Ruler page: a button that hides the main window and starts a screen measurement, a
 * key reference table, pill choices for units and smart-gap tolerance saved straight to App.Cfg, a
 * toggle for the floating ruler, and a table of the connected displays. The constructor wires the
 * controls once. Shown re-reads the settings, the floating ruler's state and the display
 * information each time the page appears, so nothing shown is older than the last showing.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Swatch.Core;

namespace Swatch.Ui;

/// <summary>Measuring the screen and the floating ruler.</summary>
public sealed class RulerPage : PageBase
{
    public override string Title => "Ruler";

    private readonly TextBlock _shortcut = Kit.T("", 13.0, Kit.Dim);
    private readonly Table _displays = new(("Display", 2, false), ("Position", 2, false), ("Size in pixels", 2, false), ("Scaling", 1, false), ("HDR", 1, false), ("Colour profile", 3, false));
    private readonly TextBlock _state = Kit.T("", 12.5, Kit.Dim);
    private readonly StackPanel _units;
    private readonly StackPanel _tolerance;
    private readonly Button _floating;

    public RulerPage()
    {
        // Hides the main window, waits, runs the measurement to completion, then brings the main
        // window back only if App.Allowed is true.
        var start = Kit.Btn("Start measuring", async () =>
        {
            Window.GetWindow(this)?.Hide();
            // Give the window time to fade away before freezing the screen.
            await Task.Delay(220);
            await Do.Measure();
            if (App.Allowed) App.ShowMain(null);
        });

        var keys = new Table(("Key", 1, false), ("Tool", 2, false), ("What it does", 8, false));
        // The last row has an empty key column; the colour callback gives the key column the
        // accent, the tool name the foreground and the description dim text.
        keys.SetRows(new[]
        {
            new[] { "D", "Distance", "Click two points: the length, its horizontal and vertical parts, and the angle. Hold Shift to keep the line level or upright." },
            new[] { "B", "Box", "Drag a rectangle for width × height. Adjust it by its handles; the arrow keys nudge it, and with Shift they resize it." },
            new[] { "G", "Smart gaps", "Hover anywhere: it finds the nearest edges up, down, left and right, where the colour changes, and shows the spacing between them. Click to keep a reading." },
            new[] { "A", "Angle", "Three clicks, the corner second, for a protractor reading." },
            new[] { "L", "Guides", "Drop vertical or horizontal lines (Tab switches) and see the distances between them." },
            new[] { "", "Any tool", "Several measurements stay on screen. Click a value to copy it. Del removes the last one, X clears, S saves the annotated view to Pictures\\Swatch, Esc leaves." },
        }, (_, c) => c == 1 ? Kit.Fg : c == 0 ? Kit.Accent : Kit.Dim, "Nothing to show yet.", null, true);

        // Pill value 1 means scaled units. Besides saving, a floating ruler that is already open
        // gets the new mode and is resized to its own current length, so it takes the change at
        // once.
        _units = Kit.Pills(new (string, int)[] { ("Real screen pixels", 0), ("Scaled to the monitor's scaling", 1) }, App.Cfg.ScaledUnits ? 1 : 0,
            v => { App.Cfg.ScaledUnits = v == 1; App.Data.SaveSettings(); var live = RulerWindow.Instance; if (live != null) { live.Scaled = v == 1; live.Resize(live.Length); } });

        // Each pill's value is the tolerance itself, out of 255 per channel, so picking 24 stores
        // 24.
        _tolerance = Kit.Pills(new (string, int)[] { ("Exact (0)", 0), ("6", 6), ("12", 12), ("24", 24), ("48", 48) }, App.Cfg.Tolerance,
            v => { App.Cfg.Tolerance = v; App.Data.SaveSettings(); });

        // The label is rendered again after toggling because it depends only on whether
        // RulerWindow.Instance is set.
        _floating = Kit.Btn("Show the floating ruler", () => { Do.ToggleRuler(); RenderFloating(); });

        Content = Kit.Stack(14,
            Kit.Titled("Measure the screen", Kit.Stack(12,
                _shortcut,
                Kit.Flow(start),
                keys)),
            Kit.Titled("Units", Kit.Stack(10,
                _units,
                Kit.T("Measurements are counted in real screen pixels. \"Scaled\" divides them by the monitor's scaling (a 150 pixel gap on a 150% monitor reads 100 px @1x), which is the unit a design mock-up uses. U switches between the two while measuring.", 12.0, Kit.Faint))),
            Kit.Titled("Smart gaps tolerance", Kit.Stack(10,
                _tolerance,
                Kit.T("How far a colour may drift, out of 255 in any channel, before smart gaps calls it an edge. 0 stops at the first pixel that is not exactly the same colour. A higher number rides over gradients, photo noise and the soft pixels of anti-aliased edges. [ and ] change it while measuring.", 12.0, Kit.Faint))),
            Kit.Titled("Floating ruler", Kit.Stack(10,
                Kit.Flow(_floating),
                Kit.T("A see-through ruler that stays on top of other windows. Drag it to move it and drag its far end to change its length; the arrow keys move it one pixel at a time (with Shift they change its length); R or a double-click turns it between level and upright; Esc closes it.", 12.0, Kit.Faint))),
            Kit.Titled("This PC's displays", Kit.Stack(12, _displays, _state)));
    }

    private void RenderFloating() => _floating.Content = RulerWindow.Instance == null ? "Show the floating ruler" : "Hide the floating ruler";

    public override void Shown()
    {
        // Built here rather than in the constructor, so a shortcut changed on the settings page
        // shows up here.
        _shortcut.Text = "Press " + Hotkeys.Text(App.Cfg.MeasureKey.Mods, App.Cfg.MeasureKey.Key)
            + " anywhere. The screen freezes, so nothing moves while you measure, and a crosshair and magnifier follow the pointer.";
        // Pills are synced again because units and tolerance can also change while measuring (U, [
        // and ]).
        Kit.SetPill(_units, App.Cfg.ScaledUnits ? 1 : 0);
        Kit.SetPill(_tolerance, App.Cfg.Tolerance);
        RenderFloating();

        // Both reads happen once per showing and are shared by every row and by the notes below.
        var state = DisplayState.Read();
        var adv = Native.AdvancedColour();
        _displays.SetRows(Screens.All().Select(m =>
        {
            // On when HDR is in use, Off when supported but unused, Not available otherwise, and a
            // dash for a device missing from the advanced-colour results.
            var hdr = adv.TryGetValue(m.Device, out var a) ? (a.InUse ? "On" : a.Supported ? "Off" : "Not available") : "–";
            var profile = state.Profiles.FirstOrDefault(p => p.Monitor == m.Device).Profile;
            return new[]
            {
                m.Device.Replace(@"\\.\", "") + (m.Primary ? " (main)" : ""),
                $"{m.Bounds.X}, {m.Bounds.Y}",
                $"{m.Bounds.Width} × {m.Bounds.Height}",
                $"{m.Scale * 100:0}%",
                hdr,
                profile ?? "–",
            };
        }).ToList(), (_, c) => c == 0 ? Kit.Fg : Kit.Dim, "Nothing to show yet.", null, false);

        // One line per topic, each chosen from the current state.
        var notes = new List<string>
        {
            Native.PerMonitorV2
                ? "Swatch is running per-monitor DPI aware, so every position and size it reads is in real pixels on each monitor."
                : "Windows did not give Swatch per-monitor DPI awareness; positions may be scaled.",
            state.NightLight is { } night
                ? night ? "Night light is on. It only tints what the monitor shows; picked values are not changed by it." : "Night light is off."
                : "Night light: Windows does not say whether it is on. It only tints what the monitor shows; picked values are not changed by it.",
            state.Hdr ? "HDR is on for at least one display. Windows converts colours for an HDR display, so picked values can be slightly off; the loupe shows a warning." : "HDR is off.",
            state.CustomProfiles.Count > 0
                ? "A colour profile other than standard sRGB is set. Swatch still reads the value an application drew, but colour-managed applications (photo editors, some browsers) draw adjusted values on such a display; the loupe shows a warning."
                : "The display uses the standard sRGB colour profile.",
        };
        _state.Text = string.Join("\n", notes);
    }
}
