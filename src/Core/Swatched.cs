/*
 * An immutable record of one named Rgb colour with a note, tied to a palette by PaletteId.
 */
namespace Swatch.Core;

public sealed record Swatched(long Id, long PaletteId, Rgb Colour, string Name, string Note, int Pos);
