namespace Swatch.Core;

using System.IO;
using System.Text.RegularExpressions;

/// <summary>Where Swatch keeps its data, and where it saves what it measures.</summary>
public static class Paths
{
    /// <summary>
    /// The program runs from a scratch location: its folder lies under the temporary folder or in
    /// a build's output. Such a copy keeps its data beside itself and never registers itself.
    /// </summary>
    public static bool Scratch { get; } = IsScratch(AppContext.BaseDirectory);

    /// <summary>
    /// The per-user data folder. A scratch copy gets a folder of its own beside the program, so it
    /// never mixes with the installed copy's palettes, nor shares its mutex and pipe.
    /// </summary>
    public static string DataDir { get; } = Scratch
        ? Path.Combine(AppContext.BaseDirectory, "Swatch data")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Swatch");

    /// <summary>The palettes, the history and the settings.</summary>
    public static string DbFile => Path.Combine(DataDir, "swatch.db");

    /// <summary>Where the measure tool's S saves its pictures: Pictures\Swatch.</summary>
    public static string MeasureDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Swatch");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    /// <summary>
    /// Both separators are accepted, so a bin\Debug folder reads the same as bin/Debug.
    /// </summary>
    private static bool IsScratch(string dir) =>
        Path.GetFullPath(dir).StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)
        || Regex.IsMatch(dir, @"[\\/]bin[\\/](Debug|Release)([\\/]|$)", RegexOptions.IgnoreCase);
}
