namespace Swatch.Core;

using System.IO;

/// <summary>A plain text log in the data folder, for what went wrong where nobody was looking.</summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>
    /// Appends a time-stamped line. The pipe listener and the keyboard hook write from their own
    /// threads, hence the lock; a failed write is dropped, since a log must never take its caller
    /// down.
    /// </summary>
    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                // A second start can log before anything has made the folder.
                Paths.EnsureDataDir();
                File.AppendAllText(Path.Combine(Paths.DataDir, "swatch.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}
