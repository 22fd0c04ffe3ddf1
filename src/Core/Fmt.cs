namespace Swatch.Core;

/// <summary>Times as the program stores and compares them.</summary>
public static class Fmt
{
    /// <summary>The time now, in whole seconds since the Unix epoch.</summary>
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
