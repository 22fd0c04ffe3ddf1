/*
 * Runs an eyedropper session over one captured Frame: Choose opens the overlay and returns a task
 * that completes with the list of colours picked. Finish resolves it when a pick without asking
 * for more, Escape, a right click or Cancel ends the session. Current reads the frame at Aim with
 * the Sample area, the wheel and plus/minus keys step the loupe zoom through Cells, and Render
 * draws the loupe, title lines, warnings and key hints with Art. Picked fires for each colour as
 * it is taken, before the session may end.
 */
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Swatch.Core;

namespace Swatch.Ui;

/// <summary>Fullscreen eyedropper over one frame.</summary>
public sealed class PickOverlay : ScreenOverlay
{
    /// <summary>
    /// Zoom steps of the loupe; the wheel moves one step at a time and stops at either end.
    /// </summary>
    static readonly int[] Cells = { 4, 6, 8, 10, 12, 16, 20, 24 };
    public static readonly int[] Samples = { 1, 3, 5, 11 };

    public int Sample { get; set; } = 1;          // 1×1, 3×3, 5×5, 11×11 — averages the pixels under the cursor
    public int Cell { get; set; } = 10;
    public event Action<Rgb>? Picked;

    /// <summary>
    /// Completion source of the open session; null when no session is open.
    /// </summary>
    private TaskCompletionSource<List<Rgb>>? _done;
    private readonly List<Rgb> _picks = new();
    private List<string> _warnings = new();
    /// <summary>How a colour is named on screen.</summary>
    public Func<Rgb, string> Describe { get; set; } = c => c.Hex(true, true);

    public PickOverlay() : base("Swatch colour picker") { }

    /// <summary>
    /// Gives the default colour when no frame is open.
    /// </summary>
    public Rgb Current => Frame?.ColourAt(Aim.X, Aim.Y, Sample) ?? default;
    public IReadOnlyList<Rgb> Picks => _picks;

    /// <summary>Open over a frame. Resolves to every colour picked (possibly none). Opening again cancels any open one.</summary>
    public Task<List<Rgb>> Choose(Frame frame, IReadOnlyList<string>? warnings = null)
    {
        // An older session still open resolves with an empty list, not with its picks, since
        // _picks is cleared next.
        _done?.TrySetResult(new());
        _done = new();
        _picks.Clear();
        _warnings = warnings?.ToList() ?? new();
        Open(frame);
        return _done.Task;
    }

    /// <summary>Replace the warnings for the frozen frame (for example when the picture has turned out to be animated).</summary>
    public void SetWarnings(IReadOnlyList<string> warnings)
    {
        _warnings = warnings.ToList();
        if (Frame != null) Redraw();
    }

    private void Finish()
    {
        // _done is taken and cleared first, so a second Finish resolves nothing, and the picks are
        // copied so the result is unaffected when _picks is cleared by the next Choose.
        var done = _done; _done = null;
        var picks = _picks.ToList();
        Shut();
        done?.TrySetResult(picks);
    }

    public override void Cancel() => Finish();

    /// <summary>Take one colour. Several only when asked: a pick without asking for more ends the session.</summary>
    public void Pick(bool more)
    {
        // Without a frame no session is open, so nothing is taken.
        if (Frame == null) return;
        Rgb colour = Current;
        _picks.Add(colour);
        Picked?.Invoke(colour);
        if (!more) Finish();
    }

    protected override void OnDown(bool right, ModifierKeys mods)
    {
        if (right) { Cancel(); return; }
        // Shift keeps the session open for further picks.
        Pick(mods.HasFlag(ModifierKeys.Shift));
    }

    protected override void OnWheel(int delta)
    {
        // Finds the Cells entry nearest Cell, so an unlisted value snaps first: 9 ties between 8
        // and 10 and takes 8, the earlier one. Then it moves one step, clamped: 10 goes to 12 on
        // wheel up, and 24 stays 24.
        int step = Array.IndexOf(Cells, Cells.OrderBy(c => Math.Abs(c - Cell)).First());
        Cell = Cells[Math.Clamp(step + (delta > 0 ? 1 : -1), 0, Cells.Length - 1)];
    }

    protected override void OnKey(Key key, ModifierKeys mods)
    {
        // Control moves the aim 10 pixels per arrow press instead of one.
        int step = mods.HasFlag(ModifierKeys.Control) ? 10 : 1;
        switch (key)
        {
            case Key.Escape: Cancel(); break;
            case Key.Enter: case Key.Space: Pick(mods.HasFlag(ModifierKeys.Shift)); break;
            case Key.Left: Nudge(-step, 0); break;
            case Key.Right: Nudge(step, 0); break;
            case Key.Up: Nudge(0, -step); break;
            case Key.Down: Nudge(0, step); break;
            case Key.OemPlus: case Key.Add: OnWheel(1); break;
            case Key.OemMinus: case Key.Subtract: OnWheel(-1); break;
            // Cycles 1, 3, 5, 11 and back to 1; a Sample not in the list gives index -1, so it
            // goes to 1.
            case Key.A: Sample = Samples[(Array.IndexOf(Samples, Sample) + 1) % Samples.Length]; break;
        }
    }

    protected override void Render(DrawingContext dc, Frame frame)
    {
        Rgb colour = Current;
        // The area suffix appears only when more than one pixel is sampled.
        string area = Sample != 1 ? $"   ·   average of {Sample} × {Sample}" : "";

        List<(string Text, Brush Ink, bool Bold)> title = new()
        {
            (Describe(colour), Art.White, true),
            ($"rgb({colour.R}, {colour.G}, {colour.B})   ·   {Aim.X}, {Aim.Y}{area}", Art.Soft, false)
        };
        // Shows the number of picks so far and the hex of the last four.
        if (_picks.Count > 0)
            title.Add(($"Picked {_picks.Count}: " + string.Join("  ", _picks.TakeLast(4).Select(p => p.Hex(true, true))), Art.Soft, false));
        Art.Loupe(dc, frame, Aim, Cell, Sample, title, _warnings, colour);
        Art.Hint(dc, frame, Aim, "Click or Enter picks   ·   Shift+click picks several   ·   Arrow keys move one pixel   ·   Wheel zooms   ·   A changes the area   ·   Esc closes");
    }
}
