/*
 * Holds a hotkey as two mutable integers, Mods and Key.
 */
namespace Swatch.Core;

public sealed class Hotkey
{
    public int Mods { get; set; }
    public int Key { get; set; }
}
