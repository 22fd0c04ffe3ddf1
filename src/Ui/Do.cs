using Swatch.Core;

namespace Swatch.Ui;

/// <summary>
/// The actions the shortcuts, the tray menu, the command line and the pages all start: picking,
/// measuring and the floating ruler. Each overlay is made once and reused, so a shortcut opens it
/// at once.
/// </summary>
public static class Do
{
    private static PickOverlay? _pick;
    private static MeasureOverlay? _measure;

    /// <summary>A pick or a measure is open.</summary>
    public static bool Busy => _pick?.Frame != null || _measure?.Frame != null;

    /// <summary>What a picked colour is copied as: the same text the tray copies.</summary>
    public static string Describe(Rgb c) => Formats.Write(c, App.Cfg.CopyFormat, App.Cfg.CustomFormat);

    /// <summary>
    /// Freezes the screens and picks from them; returns when the pick ends. Every colour taken goes
    /// into the history, the last becomes the current colour, and all of them are copied.
    /// </summary>
    public static async Task Pick()
    {
        // A second shortcut while an overlay is open would freeze that overlay into the picture.
        if (!App.Allowed || Busy || Freeze() is not { } frame) return;
        var overlay = _pick ??= new PickOverlay();
        var cfg = App.Cfg;
        overlay.Sample = cfg.Sample;
        overlay.Cell = cfg.LoupeCell;
        overlay.Describe = Describe;
        var picks = await overlay.Choose(frame, DisplayState.Read().Warnings());
        // A sample size or zoom changed in the loupe is kept for next time.
        if (overlay.Sample != cfg.Sample || overlay.Cell != cfg.LoupeCell)
        {
            cfg.Sample = overlay.Sample;
            cfg.LoupeCell = overlay.Cell;
            App.Data!.SaveSettings();
        }
        // The licence may have locked while the loupe was open, and a locked copy copies nothing.
        if (picks.Count > 0 && App.Allowed)
        {
            foreach (var c in picks) App.Data!.AddHistory(c);
            App.SetColour(picks[^1]);
            var text = string.Join(Environment.NewLine, picks.Select(Describe));
            Kit.Copy(text);
            Toast.Show(picks[^1], text, "Copied");
        }
        App.Idle();
    }

    /// <summary>Freezes the screens and measures on them; returns when measuring ends.</summary>
    public static async Task Measure()
    {
        if (!App.Allowed || Busy || Freeze() is not { } frame) return;
        var overlay = _measure ??= NewMeasure();
        overlay.Scaled = App.Cfg.ScaledUnits;
        overlay.Tolerance = App.Cfg.Tolerance;
        await overlay.Start(frame);
        App.Idle();
    }

    /// <summary>Closes the floating ruler, or opens one at the cursor.</summary>
    public static void ToggleRuler()
    {
        if (RulerWindow.Instance is { } open) { open.Close(); return; }
        if (!App.Allowed) return;
        var cfg = App.Cfg;
        var ruler = new RulerWindow(cfg.RulerLength, cfg.RulerVertical, cfg.ScaledUnits);
        ruler.Changed += () =>
        {
            cfg.RulerLength = ruler.Length;
            cfg.RulerVertical = ruler.Vertical;
            cfg.ScaledUnits = ruler.Scaled;
            App.Data!.SaveSettings();
        };
        // The ruler's own handler has cleared Instance by now, so the trim is not held off by it.
        ruler.Closed += (_, _) => App.Idle();
        ruler.ShowAtCursor();
    }

    /// <summary>Makes both overlays ahead of time, so the first shortcut opens at once.</summary>
    public static void Warm()
    {
        _pick ??= new PickOverlay();
        _measure ??= NewMeasure();
    }

    /// <summary>Cancels an open pick or measure and closes the ruler.</summary>
    public static void CloseEverything()
    {
        if (_pick?.Frame != null) _pick.Cancel();
        if (_measure?.Frame != null) _measure.Cancel();
        RulerWindow.Instance?.Close();
    }

    /// <summary>The screens as they are now, or null when Windows refuses the capture.</summary>
    private static Frame? Freeze()
    {
        try { return Frame.Freeze(); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            Log.Write("Capture: " + e.Message);
            return null;
        }
    }

    /// <summary>U, [ and ] while measuring change the settings the Ruler page shows.</summary>
    private static MeasureOverlay NewMeasure()
    {
        var overlay = new MeasureOverlay();
        overlay.OptionsChanged += () =>
        {
            App.Cfg.ScaledUnits = overlay.Scaled;
            App.Cfg.Tolerance = overlay.Tolerance;
            App.Data!.SaveSettings();
        };
        return overlay;
    }
}
