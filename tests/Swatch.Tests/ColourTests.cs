/*
 * Checks colour parsing, the copy formats and colour tools in the same way the pages call them.
 * Rgb.TryParse is tested on many notations and on inputs that must be refused. Every fixed format
 * must write text that parses back to the same colour, and the custom template must fill each of
 * its tokens. The tests then cover nearest CSS names, WCAG contrast, lightness search, steps,
 * colour harmonies, vision simulation and main-colour extraction. The last test saves the
 * extracted colours as a palette in a Db on a temporary file.
 */
using Microsoft.Data.Sqlite;
using Swatch.Core;

namespace Swatch.Tests;

/// <summary>Typed colours, the formats, the CSS names and the colour tools, as the pages use them.</summary>
public sealed class ColourTests
{
    /// <summary>
    /// Short hex doubles each digit, so f80 becomes FF8800. An alpha of 0.5 or 50% ends up as 0x80,
    /// and Hex leaves alpha out when the colour is opaque. Surrounding spaces are trimmed and CSS
    /// names ignore case.
    /// </summary>
    [Theory]
    [InlineData("#f80", "#FF8800")]
    [InlineData("F80A", "#FF8800AA")]
    [InlineData("  #ff9457 ", "#FF9457")]
    [InlineData("FF945780", "#FF945780")]
    [InlineData("rgb(255, 148, 87)", "#FF9457")]
    [InlineData("RGBA(255,148,87,0.5)", "#FF945780")]
    [InlineData("rgb(100% 50% 0% / 50%)", "#FF800080")]
    [InlineData("hsl(120, 100%, 25%)", "#008000")]
    [InlineData("hsla(120deg 100 25 / 1)", "#008000")]
    [InlineData("hsv(240, 100%, 50%)", "#000080")]
    [InlineData("hsb(-120, 50, 100)", "#8080FF")]
    [InlineData("hsva(0, 0%, 100%, 0%)", "#FFFFFF00")]
    [InlineData("cmyk(0%, 100%, 100%, 50%)", "#800000")]
    [InlineData("cmyk(0 0 0 100)", "#000000")]
    [InlineData("255 148 87", "#FF9457")]
    [InlineData("255,148, 87", "#FF9457")]
    [InlineData(" RebeccaPurple ", "#663399")]
    [InlineData("lightgrey", "#D3D3D3")]
    public void ATypedColourReadsInEachNotation(string text, string hex)
    {
        Assert.True(Rgb.TryParse(text, out var c));
        Assert.Equal(hex, c.Hex());
    }

    /// <summary>
    /// Each input breaks one rule: null or empty text, five hex digits, two or unclosed components,
    /// 256 beyond a byte, NaN, three cmyk parts, four bare numbers, an unknown function, or an
    /// unknown name.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("#12345")]
    [InlineData("rgb(1, 2)")]
    [InlineData("rgb(1, 2, 3")]
    [InlineData("rgb(256, 0, 0)")]
    [InlineData("hsl(NaN, 10%, 10%)")]
    [InlineData("cmyk(0, 0, 0)")]
    [InlineData("1 2 3 4")]
    [InlineData("tint(1, 2, 3)")]
    [InlineData("bluish")]
    public void AMistakeIsRefused(string? text) => Assert.False(Rgb.TryParse(text, out _));

    [Fact]
    public void EveryFormatReadsBackAsTheSameColour()
    {
        // The custom format depends on a template, so it is kept out of Formats.All and the round
        // trip below covers only the fixed formats.
        Assert.Contains(Formats.All, f => f.Key == "hex");
        Assert.DoesNotContain(Formats.All, f => f.Key == "custom");
        // Each step reaches 255 exactly: 18 reds × 16 greens × 52 blues gives 14,976 colours, each
        // written in every format.
        for (var r = 0; r < 256; r += 15)
            for (var g = 0; g < 256; g += 17)
                for (var b = 0; b < 256; b += 5)
                {
                    var c = new Rgb((byte)r, (byte)g, (byte)b);
                    foreach (var f in Formats.All)
                    {
                        var text = Formats.Write(c, f.Key, "");
                        Assert.True(Rgb.TryParse(text, out var back) && back == c, $"{f.Key}: {c} -> {text} -> {back}");
                    }
                }
        // An unknown format key falls back to hex, keeping the alpha.
        Assert.Equal("#FF945780", Formats.Write(new Rgb(0xFF, 0x94, 0x57, 0x80), "gone", ""));
    }

    /// <summary>
    /// For #12ABEF80 the channels are 18, 171, 239 and 128. The percentage token gives 18/255 =
    /// 7.06%, written 7.1, and the fraction token gives 0.071. Unknown tokens, {R}, and {r } with a
    /// space are left as literal text, while {{r}} keeps its outer braces around 18.
    /// </summary>
    [Theory]
    [InlineData("#FF9457", "Color.FromArgb({a}, {r}, {g}, {b})", "Color.FromArgb(255, 255, 148, 87)")]
    [InlineData("#12ABEF80", "{r} {g} {b} {a}", "18 171 239 128")]
    [InlineData("#12ABEF80", "{r%} {g%} {b%} {a%}", "7.1 67.1 93.7 50.2")]
    [InlineData("#12ABEF80", "{rf} {gf} {bf} {af}", "0.071 0.671 0.937 0.502")]
    [InlineData("#12ABEF80", "#{hex} #{HEX}", "#12abef #12ABEF")]
    [InlineData("#12ABEF80", "{rr}{gg}{bb}{aa} {RR}{GG}{BB}{AA}", "12abef80 12ABEF80")]
    [InlineData("#12ABEF80", "hsl({h}, {s}%, {l}%)", "hsl(198.5, 87.4%, 50.4%)")]
    [InlineData("#12ABEF80", "{hv} {sv} {v}", "198.5 92.5 93.7")]
    [InlineData("#12ABEF80", "{c} {m} {y} {k}", "92.5 28.5 0 6.3")]
    [InlineData("#12ABEF80", "{name}", "deepskyblue")]
    [InlineData("#12ABEF80", "{x} {R} {r } {{r}}", "{x} {R} {r } {18}")]
    public void TheCustomTemplateFillsEachKindOfToken(string colour, string template, string expected)
    {
        Rgb.TryParse(colour, out var c);
        Assert.Equal(expected, Formats.Write(c, "custom", template));
    }

    [Fact]
    public void NamedIsExactOnANameAndOtherwiseTheNearest()
    {
        // #808080 is exactly CSS gray, at distance 0; the orange has no exact name and falls to
        // sandybrown.
        var (name, distance, exact) = Named.Nearest(new(0x80, 0x80, 0x80));
        Assert.Equal(("gray", 0.0, true), (name, distance, exact));
        (name, _, exact) = Named.Nearest(new(0xFF, 0x94, 0x57));
        Assert.Equal(("sandybrown", false), (name, exact));
    }

    /// <summary>
    /// Black against white gives (1 + 0.05) / (0 + 0.05) = 21, in either order. #767676 just clears
    /// 4.5:1 and #777777 just misses it.
    /// </summary>
    [Theory]
    [InlineData("#000000", "#FFFFFF", "21:1")]
    [InlineData("#FFFFFF", "#000000", "21:1")]
    [InlineData("#767676", "#FFFFFF", "4.54:1")]
    [InlineData("#777777", "#FFFFFF", "4.47:1")]
    public void ContrastIsTheWcagRatio(string text, string back, string ratio)
    {
        Rgb.TryParse(text, out var t);
        Rgb.TryParse(back, out var b);
        Assert.Equal(ratio, ColourTools.ContrastOf(t, b).Text);
    }

    [Fact]
    public void NearestPassingMovesLightnessLeastOrGivesNull()
    {
        Rgb white = new(255, 255, 255), grey = new(0x80, 0x80, 0x80);
        // #777777 on white is 4.47:1, so the nearest passing colour is one step darker, #767676,
        // at 4.54:1.
        Assert.Equal(new Rgb(0x76, 0x76, 0x76), ColourTools.NearestPassing(new(0x77, 0x77, 0x77), white, 4.5));
        // Red keeps its hue and saturation, and one step lighter would fall short.
        var red = ColourTools.NearestPassing(new(255, 0, 0), white, 4.5);
        Assert.Equal(new Rgb(0xEE, 0, 0), red);
        Assert.True(ColourTools.ContrastOf(new(0xEF, 0, 0), white).Ratio < 4.5);
        // On mid grey neither black nor white reaches 7:1.
        Assert.Null(ColourTools.NearestPassing(new(255, 0, 0), grey, 7));
    }

    [Fact]
    public void StepsAndMatchingColours()
    {
        // For this grey the values match splitting the way to 255, and the way to 0, into six
        // equal parts. For example, 128 + 127/6 ≈ 149 = 0x95, and 128 − 128/6 ≈ 107 = 0x6B.
        var (lighter, darker) = ColourTools.Steps(new(0x80, 0x80, 0x80), 5);
        Assert.Equal([0x95, 0xAA, 0xC0, 0xD5, 0xEA], lighter.Select(c => (int)c.R));
        Assert.Equal([0x6B, 0x55, 0x40, 0x2B, 0x15], darker.Select(c => (int)c.G));
        Rgb red = new(255, 0, 0);
        // From red, the complement is the opposite hue. The analogous colours sit at 330° and 30°,
        // giving FF0080 and FF8000, and the triadic colours at 120° and 240° are pure green and
        // blue.
        Assert.Equal(new Rgb(0, 255, 255), ColourTools.Complementary(red));
        Assert.Equal([new(0xFF, 0, 0x80), new(0xFF, 0x80, 0)], ColourTools.Analogous(red));
        Assert.Equal([new(0, 255, 0), new(0, 0, 255)], ColourTools.Triadic(red));
    }

    [Fact]
    public void SimulationsKeepWhiteAndAchromatopsiaGivesGrey()
    {
        Rgb white = new(255, 255, 255), orange = new(0xFF, 0x94, 0x57);
        Assert.Equal(4, ColourTools.Visions.Count);
        foreach (var (kind, _, _) in ColourTools.Visions)
            Assert.Equal(white, ColourTools.Simulate(white, kind));
        var grey = ColourTools.Simulate(orange, Vision.Achromatopsia);
        Assert.True(grey.R == grey.G && grey.G == grey.B);
        // Compared to one decimal place, the grey keeps the orange's contrast against white.
        Assert.Equal(ColourTools.ContrastOf(orange, white).Ratio, ColourTools.ContrastOf(grey, white).Ratio, 1);
        Assert.NotEqual(orange, ColourTools.Simulate(orange, Vision.Protanopia));
    }

    [Fact]
    public void MainColoursMakeAPaletteAsADroppedPictureDoes()
    {
        // Six reds in two near shades, three blues, two greens and a transparent magenta.
        var pixels = Enumerable.Repeat((200, 10, 10, 255), 3).Concat(Enumerable.Repeat((203, 13, 13, 255), 3))
            .Concat(Enumerable.Repeat((0, 0, 250, 255), 3)).Concat(Enumerable.Repeat((0, 250, 0, 255), 2))
            .Append((255, 0, 255, 0)).ToList();
        // Each (R, G, B, A) tuple is written in BGRA byte order; the 12 pixels make a 4 × 3
        // picture.
        var bgra = pixels.SelectMany(p => new[] { (byte)p.Item3, (byte)p.Item2, (byte)p.Item1, (byte)p.Item4 }).ToArray();
        var colours = ColourTools.MainColours(new Picture(bgra, 4, 3), 8);
        // The two near reds merge and average to 201.5 and 11.5, which come out as 202 and 12. The
        // transparent magenta is left out, and the colours are ordered by count: 6 reds, 3 blues,
        // 2 greens.
        Assert.Equal([new(202, 12, 12), new(0, 0, 250), new(0, 250, 0)], colours);
        // A limit of 2 keeps only the two largest groups.
        Assert.Equal(2, ColourTools.MainColours(new Picture(bgra, 4, 3), 2).Count);
        // Sixteen zero bytes make a 2 × 2 picture that is fully transparent, so no colour is
        // found.
        Assert.Empty(ColourTools.MainColours(new Picture(new byte[16], 2, 2), 8));

        var dir = Directory.CreateTempSubdirectory("swatch-colour-").FullName;
        try
        {
            using (var db = new Db(Path.Combine(dir, "t.db")))
            {
                var doc = new PaletteDoc("photo", "", colours.Select(c => new PaletteColour(c, "", "")).ToList());
                Assert.True(doc.Same(db.Doc(db.AddPalette(doc))));
            }
            // Releases pooled connections that still hold the database file, so the folder can be
            // deleted.
            SqliteConnection.ClearAllPools();
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
