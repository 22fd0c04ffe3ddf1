namespace Swatch.Core;

/// <summary>The kinds of colour vision deficiency the tools page previews.</summary>
public enum Vision { Protanopia, Deuteranopia, Tritanopia, Achromatopsia }

/// <summary>The colour tools page's arithmetic: shades, matching colours, contrast and colour vision.</summary>
public static class ColourTools
{
    /// <summary>
    /// Even steps of count + 1 towards white and towards black, so neither list holds the colour
    /// itself, nor plain white or black.
    /// </summary>
    public static (IEnumerable<Rgb> Lighter, IEnumerable<Rgb> Darker) Steps(Rgb c, int count) =>
        (Enumerable.Range(1, count).Select(i => Mix(c, 255, i / (count + 1.0))).ToList(),
         Enumerable.Range(1, count).Select(i => Mix(c, 0, i / (count + 1.0))).ToList());

    private static Rgb Mix(Rgb c, byte to, double t)
    {
        byte Step(byte v) => (byte)Math.Round(v + (to - v) * t, MidpointRounding.AwayFromZero);
        return new(Step(c.R), Step(c.G), Step(c.B), c.A);
    }

    public static Rgb Complementary(Rgb c) => Turn(c, 180);

    public static IEnumerable<Rgb> Analogous(Rgb c) => [Turn(c, -30), Turn(c, 30)];

    public static IEnumerable<Rgb> Triadic(Rgb c) => [Turn(c, 120), Turn(c, -120)];

    /// <summary>The hue turned round the HSL wheel; saturation and lightness stay.</summary>
    private static Rgb Turn(Rgb c, double degrees)
    {
        var (h, s, l) = c.ToHsl();
        return Rgb.FromHsl(h + degrees, s, l, c.A);
    }

    /// <summary>The WCAG 2.1 ratio of the two colours, whichever is the lighter.</summary>
    public static Contrast ContrastOf(Rgb text, Rgb back)
    {
        double a = Luminance(text), b = Luminance(back);
        return new Contrast((Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05));
    }

    /// <summary>
    /// The shade of the text colour whose lightness moves least from its own and still reaches
    /// need on back; hue and saturation stay, so it reads as the same colour made lighter or
    /// darker. Null when neither white-ward nor black-ward gets there.
    /// </summary>
    public static Rgb? NearestPassing(Rgb text, Rgb back, double need)
    {
        var (h, s, l) = text.ToHsl();
        // A step of 1/2000 of lightness moves no channel by more than a quarter of one of its 255
        // steps, so no shade is skipped; each is judged as it will be shown, after rounding.
        for (var d = 0; d <= 2000; d++)
        {
            foreach (var to in new[] { l - d / 2000.0, l + d / 2000.0 })
            {
                if (to is >= 0 and <= 1 && Rgb.FromHsl(h, s, to, text.A) is var shade
                    && ContrastOf(shade, back).Ratio >= need)
                {
                    return shade;
                }
            }
        }
        return null;
    }

    public static IReadOnlyList<(Vision Kind, string Title, string About)> Visions { get; } =
    [
        (Vision.Protanopia, "Protanopia", "no red cones"),
        (Vision.Deuteranopia, "Deuteranopia", "no green cones"),
        (Vision.Tritanopia, "Tritanopia", "no blue cones"),
        (Vision.Achromatopsia, "Achromatopsia", "no colour, only light"),
    ];

    /// <summary>
    /// The matrices of Machado, Oliveira and Fernandes (2009) at full severity, rows giving red,
    /// green and blue. They are defined on linear light, not on the stored sRGB values.
    /// </summary>
    private static readonly Dictionary<Vision, double[]> Machado = new()
    {
        [Vision.Protanopia] = [0.152286, 1.052583, -0.204868, 0.114503, 0.786281, 0.099216, -0.003882, -0.048116, 1.051998],
        [Vision.Deuteranopia] = [0.367322, 0.860646, -0.227968, 0.280085, 0.672501, 0.047413, -0.011820, 0.042940, 0.968881],
        [Vision.Tritanopia] = [1.255528, -0.076749, -0.178779, -0.078411, 0.930809, 0.147602, 0.004733, 0.691367, 0.303900],
    };

    /// <summary>The colour as that kind of vision sees it; achromatopsia sees the grey of its luminance.</summary>
    public static Rgb Simulate(Rgb c, Vision kind)
    {
        if (!Machado.TryGetValue(kind, out var m))
        {
            var grey = Gamma(Luminance(c));
            return new(grey, grey, grey, c.A);
        }
        double r = Linear(c.R), g = Linear(c.G), b = Linear(c.B);
        return new(Gamma(m[0] * r + m[1] * g + m[2] * b), Gamma(m[3] * r + m[4] * g + m[5] * b),
            Gamma(m[6] * r + m[7] * g + m[8] * b), c.A);
    }

    /// <summary>Relative luminance as WCAG 2.1 defines it, 0 for black to 1 for white.</summary>
    private static double Luminance(Rgb c) => 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);

    /// <summary>
    /// sRGB to linear light. WCAG 2.1 prints the threshold as 0.03928 and sRGB as 0.04045; no
    /// 8-bit value lies between them, so the two agree.
    /// </summary>
    private static double Linear(byte v)
    {
        var x = v / 255.0;
        return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
    }

    /// <summary>Linear light back to an sRGB byte; the matrices can overshoot, so it is clamped first.</summary>
    private static byte Gamma(double x)
    {
        x = Math.Clamp(x, 0, 1);
        return (byte)Math.Round(255 * (x <= 0.0031308 ? x * 12.92 : 1.055 * Math.Pow(x, 1 / 2.4) - 0.055));
    }

    /// <summary>
    /// The most common colours of the picture, most common first. Each channel is cut to 8 levels,
    /// so near shades such as the grain of a photo fall into one group, and each group is given
    /// as the average of its own pixels, not the middle of its box. Only opaque pixels count.
    /// </summary>
    public static IReadOnlyList<Rgb> MainColours(Picture picture, int count)
    {
        var groups = new long[512, 4];
        var d = picture.Bgra;
        for (var i = 0; i + 3 < d.Length; i += 4)
        {
            if (d[i + 3] < 255)
            {
                continue;
            }
            var box = d[i + 2] >> 5 << 6 | d[i + 1] >> 5 << 3 | d[i] >> 5;
            groups[box, 0] += d[i + 2]; groups[box, 1] += d[i + 1]; groups[box, 2] += d[i]; groups[box, 3]++;
        }
        return Enumerable.Range(0, 512)
            .Where(g => groups[g, 3] > 0)
            .OrderByDescending(g => groups[g, 3])
            .Take(count)
            .Select(g => new Rgb(Avg(groups[g, 0], groups[g, 3]), Avg(groups[g, 1], groups[g, 3]), Avg(groups[g, 2], groups[g, 3])))
            .ToList();
    }

    /// <summary>Rounded half up, as Picture.Average rounds.</summary>
    private static byte Avg(long sum, long n) => (byte)((sum * 2 + n) / (2 * n));
}
