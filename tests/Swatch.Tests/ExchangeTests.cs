/*
 * Checks that palettes survive a round trip through the Palettes page's text formats. One shared
 * palette is written in each format and read back, both with its extension and from content alone.
 * Sniff is tested for preferring a known extension over the content, and text holding no colour
 * must throw FormatException.
 */
using Swatch.Core;

namespace Swatch.Tests;

/// <summary>Palette files as the Palettes page exports and imports them.</summary>
public sealed class ExchangeTests
{
    /// <summary>
    /// Quotes and accents test escaping. The second colour has no name and the third has no note,
    /// so empty fields must survive the round trip too.
    /// </summary>
    private static readonly PaletteDoc Doc = new("Café \"Noir\"", "Brand \"B\"",
    [
        new(new Rgb(0xFF, 0x94, 0x57), "Crème \"brûlée\"", "for buttons, not text"),
        new(new Rgb(0, 0, 0), "", "a note without a name"),
        new(new Rgb(0x12, 0xAB, 0xEF), "Ink", ""),
    ]);

    [Theory]
    [InlineData("css")]
    [InlineData("scss")]
    [InlineData("json")]
    [InlineData("txt")]
    [InlineData("gpl")]
    public void EachTextFormatReadsBackTheSamePalette(string format)
    {
        var (id, _, extension) = Exchange.TextFormats.Single(f => f.Id == format);
        var text = Exchange.Write(Doc, id);

        var read = Assert.Single(Exchange.Read(text, "." + extension, "file name"));
        Assert.True(read.Same(Doc), $"{format}:\n{text}");
        // Without an extension the content alone tells the format.
        Assert.Equal(id, Exchange.Sniff(text));
        Assert.True(Assert.Single(Exchange.Read(text)).Same(Doc));
    }

    /// <summary>
    /// A known extension wins even against GIMP content, ignoring case and with or without the dot.
    /// The unknown .pal, or no extension at all, falls back to content, where a byte-order mark and
    /// whitespace before '[' still read as JSON.
    /// </summary>
    [Theory]
    [InlineData("GIMP Palette\n0 0 0\n", ".CSS", "css")]
    [InlineData("--a: #fff;", "json", "json")]
    [InlineData("\uFEFF\n  [\"#fff\"]", ".pal", "json")]
    [InlineData("a: 1;\n$b: #fff;", null, "scss")]
    [InlineData("#fff white", null, "txt")]
    public void SniffTrustsAKnownExtensionThenTheContent(string text, string? extension, string format) =>
        Assert.Equal(format, Exchange.Sniff(text, extension));

    /// <summary>
    /// Plain words, a GIMP header with no colour lines, and JSON whose only entry is not a colour
    /// all yield no colour.
    /// </summary>
    [Theory]
    [InlineData("just some words\nand more", ".txt")]
    [InlineData("GIMP Palette\nName: empty\n", ".gpl")]
    [InlineData("{\"colours\": [\"not a colour\"]}", ".json")]
    public void AFileWithNoColourIsAFormatException(string text, string extension) =>
        Assert.Throws<FormatException>(() => Exchange.Read(text, extension));
}
