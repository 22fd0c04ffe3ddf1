namespace Swatch.Core;

using System.Globalization;

/// <summary>The contrast rule for text, as WCAG 2.1 defines it.</summary>
/// <param name="Ratio">Lighter luminance plus 0.05 over darker luminance plus 0.05, always 1 to 21.</param>
public sealed record Contrast(double Ratio)
{
    /// <summary>Body text under AA: 4.5:1.</summary>
    public const double AaNormal = 4.5;
    /// <summary>Large text under AA, which is 18pt regular or 14pt bold: 3:1.</summary>
    public const double AaLarge = 3.0;
    /// <summary>Body text under AAA: 7:1.</summary>
    public const double AaaNormal = 7.0;
    /// <summary>Large text under AAA: 4.5:1.</summary>
    public const double AaaLarge = 4.5;

    /// <summary>
    /// Thresholds are inclusive, so a ratio of exactly 4.5 passes AA for body text.
    /// </summary>
    public bool PassAaNormal => Ratio >= AaNormal;
    public bool PassAaLarge => Ratio >= AaLarge;
    public bool PassAaaNormal => Ratio >= AaaNormal;
    public bool PassAaaLarge => Ratio >= AaaLarge;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Two decimal places, rounded down rather than to nearest, so a 4.49 is never shown as 4.5.
    /// </summary>
    public string Text => (Math.Floor(Ratio * 100 + 1e-9) / 100).ToString("0.##", Inv) + ":1";
}
