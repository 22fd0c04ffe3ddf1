/*
 * Holds user settings as mutable properties with defaults, so a new instance starts with hex
 * copying, the system theme and both hotkeys set.
 */
namespace Swatch.Core;

public sealed class Settings
{
    public bool ScaledUnits { get; set; }
    public bool RulerVertical { get; set; }
    public bool AutostartAsked { get; set; }
    public string Theme { get; set; } = "system";
    public string CopyFormat { get; set; } = "hex";
    public string CustomFormat { get; set; } = "Color.FromArgb({a}, {r}, {g}, {b})";
    public int Sample { get; set; } = 1;
    public int LoupeCell { get; set; } = 10;
    /// <summary>
    /// Each instance builds its own Hotkey objects, so two Settings never share one.
    /// </summary>
    public Hotkey PickKey { get; set; } = new Hotkey { Mods = 12, Key = 67 };
    public Hotkey MeasureKey { get; set; } = new Hotkey { Mods = 12, Key = 77 };
    public int Tolerance { get; set; } = 12;
    public int RulerLength { get; set; } = 600;
}
