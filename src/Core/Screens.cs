namespace Swatch.Core;

using System.Runtime.InteropServices;
using static Swatch.Core.Native;

/// <summary>
/// A connected screen, where it sits on the virtual desktop, and its scale.
/// </summary>
/// <param name="Handle">The monitor's identity, valid while it stays connected.</param>
/// <param name="Bounds">Its rectangle on the virtual desktop, in pixels.</param>
/// <param name="Dpi">The scale the system uses on it, 96 being no magnification.</param>
/// <param name="Primary">Whether the system counts it as the primary screen.</param>
/// <param name="Device">The adapter's name, which we need to ask for its colour settings.</param>
public sealed record Display(nint Handle, PixelRect Bounds, int Dpi, bool Primary, string Device)
{
    /// <summary>How much the system has magnified everything on this screen, 1 being none.</summary>
    public double Scale => Dpi / 96.0;
}

/// <summary>The screens in front of the user, and the geometry of the screen they add up to.</summary>
public static class Screens
{
    /// <summary>
    /// Every screen, with where it sits on the virtual desktop.
    /// </summary>
    public static List<Display> All()
    {
        // Each monitor the callback accepts is added in the order Windows enumerates them, so the
        // list is never sorted and the primary need not come first.
        var result = new List<Display>();
        EnumDisplayMonitors(0, 0, (handle, _, _, _) =>
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            // cbSize must be the size of the extended struct, or the call fills only the basic
            // fields and szDevice stays empty.
            if (GetMonitorInfo(handle, ref info))
            {
                // Falls back to 96 where the per-monitor DPI cannot be read.
                var dpi = GetDpiForMonitor(handle, 0 /* MDT_EFFECTIVE_DPI */, out var x, out _) == 0 ? (int)x : 96;
                result.Add(new Display(handle, info.rcMonitor.ToPixelRect(), dpi, (info.dwFlags & 1) != 0, info.szDevice));
            }
            // Returning true keeps enumeration going; returning false would stop at the first
            // monitor.
            return true;
        }, 0);
        return result;
    }

    /// <summary>The rectangle that covers every screen, from zero or negative corners if that is where one sits.</summary>
    public static PixelRect Virtual(IEnumerable<Display> monitors) => monitors.Aggregate(
        new PixelRect(),
        static (all, m) => all.Union(m.Bounds));

    /// <summary>Which screen holds this point, falling back to the primary or the first.</summary>
    public static Display At(IReadOnlyList<Display> monitors, int x, int y) =>
        monitors.FirstOrDefault(m => m.Bounds.Contains(x, y)) ?? monitors.FirstOrDefault(m => m.Primary) ?? monitors[0];

    /// <summary>Where the pointer is, in virtual desktop pixels.</summary>
    public static POINT Cursor()
    {
        GetCursorPos(out var p);
        return p;
    }
}
