/*
 * An immutable record of a palette's id, name, project and Pos.
 */
namespace Swatch.Core;

public sealed record Palette(long Id, string Name, string Project, int Pos);
