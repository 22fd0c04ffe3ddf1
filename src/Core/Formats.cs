namespace Swatch.Core;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>One way of writing a colour down, as the picker lists it.</summary>
public sealed class Format(string key, string label, string note, Func<Rgb, string> write)
{
    /// <summary>What Settings.CopyFormat stores.</summary>
    public string Key => key;
    public string Label => label;
    /// <summary>A few words on where the format is used, for the row's tooltip.</summary>
    public string Note => note;
    public string Write(Rgb c) => write(c);
}

/// <summary>Every format a colour is copied in, plus the user's own template.</summary>
public static class Formats
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Each is written so that Rgb.TryParse reads it back as the same colour. Hex keeps the alpha
    /// pair of a translucent colour; the others write the colour itself.
    /// </summary>
    public static IReadOnlyList<Format> All { get; } =
    [
        new("hex", "HEX", "Web pages, design tools and most code", c => c.Hex()),
        new("rgb", "RGB", "CSS and most code, 0 to 255", c => $"rgb({c.R}, {c.G}, {c.B})"),
        new("hsl", "HSL", "CSS: hue, saturation, lightness", c => string.Format(Inv, "hsl({0}, {1}%, {2}%)", Hsl(c))),
        new("hsv", "HSV", "Hue, saturation, value, as many picker dialogs show it",
            c => string.Format(Inv, "hsv({0}, {1}%, {2}%)", Hsv(c))),
        new("cmyk", "CMYK", "Print inks in percent, worked out without a colour profile",
            c => string.Format(Inv, "cmyk({0}%, {1}%, {2}%, {3}%)", Cmyk(c))),
    ];

    /// <summary>
    /// The format of that key; "custom" fills the template, and a key no format has gives hex, the
    /// same row the picker marks then.
    /// </summary>
    public static string Write(Rgb c, string key, string template) =>
        key == "custom"
            ? Regex.Replace(template, @"\{(\w+%?)\}", m => Token(c, m.Groups[1].Value) ?? m.Value)
            : (All.FirstOrDefault(f => f.Key == key) ?? All[0]).Write(c);

    /// <summary>The value of one template token, or null for a word that is no token.</summary>
    private static string? Token(Rgb c, string token) => token switch
    {
        "r" => $"{c.R}", "g" => $"{c.G}", "b" => $"{c.B}", "a" => $"{c.A}",
        "r%" => N(c.R / 2.55), "g%" => N(c.G / 2.55), "b%" => N(c.B / 2.55), "a%" => N(c.A / 2.55),
        "rf" => F(c.R), "gf" => F(c.G), "bf" => F(c.B), "af" => F(c.A),
        "hex" => c.Opaque.Hex(false, false), "HEX" => c.Opaque.Hex(false, true),
        "rr" => $"{c.R:x2}", "gg" => $"{c.G:x2}", "bb" => $"{c.B:x2}", "aa" => $"{c.A:x2}",
        "RR" => $"{c.R:X2}", "GG" => $"{c.G:X2}", "BB" => $"{c.B:X2}", "AA" => $"{c.A:X2}",
        "h" => Hsl(c)[0], "s" => Hsl(c)[1], "l" => Hsl(c)[2],
        "hv" => Hsv(c)[0], "sv" => Hsv(c)[1], "v" => Hsv(c)[2],
        "c" => Cmyk(c)[0], "m" => Cmyk(c)[1], "y" => Cmyk(c)[2], "k" => Cmyk(c)[3],
        "name" => Named.Nearest(c).Name,
        _ => null,
    };

    /// <summary>
    /// HSL, HSV and CMYK as people write them: degrees and percentages to one decimal, which is
    /// the least that still reads back as the very same colour.
    /// </summary>
    private static string[] Hsl(Rgb c) { var (h, s, l) = c.ToHsl(); return [N(h), N(s * 100), N(l * 100)]; }
    private static string[] Hsv(Rgb c) { var (h, s, v) = c.ToHsv(); return [N(h), N(s * 100), N(v * 100)]; }
    private static string[] Cmyk(Rgb c) { var (cy, m, y, k) = c.ToCmyk(); return [N(cy * 100), N(m * 100), N(y * 100), N(k * 100)]; }

    private static string N(double v) => v.ToString("0.#", Inv);

    /// <summary>A channel from 0 to 1, to three places, enough to tell every step of 255 apart.</summary>
    private static string F(byte v) => (v / 255.0).ToString("0.###", Inv);
}
