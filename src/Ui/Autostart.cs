/*
 * Keeps a per-user Run entry named Swatch that launches the current executable with --tray at
 * sign-in, and reports whether that entry exists.
 */
using Microsoft.Win32;
using Swatch.Core;

namespace Swatch.Ui;

/// <summary>Starting with Windows, through HKCU\...\Run so no elevation is needed.</summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool On()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as on; a missing key, a missing value or any registry
            // error reads as off.
            return key?.GetValue("Swatch") is string;
        }
        catch { return false; }
    }

    public static void Set(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue("Swatch", Command);
            else key.DeleteValue("Swatch", throwOnMissingValue: false);
        }
        catch (Exception e) { Log.Write("Start with Windows: " + e.Message); }
    }

    /// <summary>On first run, Swatch arranges to start with Windows.</summary>
    public static void FirstRun()
    {
        if (Paths.Scratch || App.Cfg.AutostartAsked) return;
        // The asked flag is saved before the entry is written, so this step happens once per
        // settings file.
        App.Cfg.AutostartAsked = true;
        App.Data.SaveSettings();
        Set(true);
    }

    private static string Command => "\"" + Environment.ProcessPath + "\" --tray";
}
