/*
 * Builds the Settings page, where each control writes its choice into App.Cfg and saves at once.
 * The two HotkeyBox controls edit the configured Hotkey objects in place and report back through
 * Changed, which saves, registers the shortcuts again and then redraws the note about shortcuts
 * that cannot be registered normally. Shown syncs the format list, sample size, start-up checkbox,
 * shortcut labels and installation details with the current state each time the page appears.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Swatch.Core;

namespace Swatch.Ui;

/// <summary>Behaviour: theme, shortcuts, format, sample size, start-up.</summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    private readonly Picker _format = new(260);
    private readonly StackPanel _themes;
    private readonly CheckBox _autostart = Kit.Check("Start Swatch when I sign in to Windows");
    private readonly StackPanel _sample;
    private readonly HotkeyBox _pick;
    private readonly HotkeyBox _measure;
    private readonly TextBlock _keysNote = Kit.T("", 12.5, Kit.Watch);
    private readonly Table _about = new(("", 1, false), ("", 3, false));

    public SettingsPage()
    {
        var themes = new (string, int)[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) };
        // Any stored theme other than light or dark selects Follow Windows, and choosing that pill
        // stores "system".
        _themes = Kit.Pills(themes, App.Cfg.Theme switch { "light" => 1, "dark" => 2, _ => 0 }, v =>
        {
            App.Cfg.Theme = v switch { 1 => "light", 2 => "dark", _ => "system" };
            App.Data.SaveSettings();
            App.ThemeSetting();
        });

        // Each box is handed the Hotkey object from the settings and writes the new combination
        // into it.
        _pick = new HotkeyBox(App.Cfg.PickKey, Changed);
        _measure = new HotkeyBox(App.Cfg.MeasureKey, Changed);

        // Option values are indexes into Formats.All; the one extra value, equal to its count,
        // means the custom format. With four formats, value 4 stores "custom".
        _format.Picked += v => { App.Cfg.CopyFormat = v < Formats.All.Count ? Formats.All[(int)v].Key : "custom"; App.Data.SaveSettings(); };
        _sample = Kit.Pills(new (string, int)[] { ("One pixel", 1), ("3 × 3", 3), ("5 × 5", 5), ("11 × 11", 11) }, App.Cfg.Sample,
            v => { App.Cfg.Sample = v; App.Data.SaveSettings(); });
        // Click, unlike Checked, fires only when the user toggles the box, so setting IsChecked in
        // Shown does not rewrite the registry.
        _autostart.Click += (_, _) => Autostart.Set(_autostart.IsChecked == true);

        Content = Kit.Stack(14,
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Shortcuts", Kit.Stack(12,
                Kit.Flow(Kit.Field("Pick a colour", _pick), Kit.Field("Measure the screen", _measure)),
                Kit.T("Click a shortcut, then press the new combination: at least one of Ctrl, Alt, Shift or Win, plus a key. Esc leaves it as it is; Backspace switches it off.", 12.0, Kit.Faint),
                _keysNote)),
            Kit.Titled("Picking", Kit.Stack(12,
                Kit.Field("The pick shortcut copies", _format, "The custom format is written on the Picker page."),
                Kit.Field("Pick the colour of", _sample, "An average of several pixels suits photos and gradients. A changes it while the loupe is open."))),
            Kit.Titled("Start-up", Kit.Stack(8,
                _autostart,
                Kit.T("Swatch waits in the notification area for its shortcuts. It needs no administrator rights and uses no Windows service.", 12.0, Kit.Faint))),
            Kit.Titled("About this installation", _about));
    }

    private void Changed()
    {
        // The shortcuts are registered again before RenderKeys, which reads the refused and
        // watched sets that the registration fills.
        App.Data.SaveSettings();
        App.ApplyHotkeys();
        RenderKeys();
    }

    /// <summary>Say when a shortcut cannot work, so it is never silently dead.</summary>
    private void RenderKeys()
    {
        var note = new List<string>();
        // Without a hotkey manager both sets are empty, so no note is shown.
        var refused = App.Keys?.Refused ?? new HashSet<string>();
        var watched = App.Keys?.Watched ?? new HashSet<string>();
        // Any action other than pick is named measuring.
        string Name(string action) => action == "pick" ? "picking" : "measuring";

        // RegisterHotKey gave the combination to another program.
        if (refused.Count > 0)
            note.Add("Another program already uses the shortcut for " + string.Join(" and ", refused.Select(Name)) + ", so it will not work. Choose a different one.");

        // Windows reserves it for itself, so Swatch watches the keyboard instead.
        if (watched.Count > 0)
            note.Add("Windows keeps the shortcut for " + string.Join(" and ", watched.Select(Name))
                + " for itself, so Swatch takes it over while it is running, by watching the keyboard for exactly that combination. Choose a combination Windows does not use (Ctrl+Alt+C, say) if you would rather it did not.");

        _keysNote.Text = string.Join("\n", note);
        // A refused shortcut, which will not work, gets the warning colour; a watched one gets
        // only the faint colour.
        _keysNote.Foreground = refused.Count > 0 ? Kit.Watch : Kit.Faint;
        _keysNote.Visibility = note.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    public override void Shown()
    {
        var index = Formats.All.ToList().FindIndex(f => f.Key == App.Cfg.CopyFormat);
        // Each label previews the current colour in that format. The selection is the matching
        // format, then the custom entry for "custom", and the first format for any other unknown
        // key.
        _format.SetOptions(Formats.All.Select((f, i) => (f.Label + "   " + f.Write(App.Colour), (long)i)).Append(("Custom format", (long)Formats.All.Count)),
            index >= 0 ? index : App.Cfg.CopyFormat == "custom" ? Formats.All.Count : 0);

        Kit.SetPill(_sample, App.Cfg.Sample);
        // Read from the registry on each showing, so an entry removed outside Swatch shows
        // unchecked.
        _autostart.IsChecked = Autostart.On();
        _pick.Render();
        _measure.Render();
        RenderKeys();

        _about.SetRows(new[]
        {
            new[] { "Version", Licensing.Version },
            new[] { "Licence", Licensing.ShortLabel(Licensing.Status) },
            new[] { "Palettes and history", Paths.DbFile },
            new[] { "Network use", "Only the Bratavio store, to check the licence and look for a new version. Nothing you pick or measure leaves this PC." },
        }, (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.", null, true);
    }
}

/// <summary>A button that records the combination it is given to rebind.</summary>
public sealed class HotkeyBox : Button
{
    /// <summary>
    /// Shared with whoever passed it in, who sees each new combination through their own reference.
    /// </summary>
    private readonly Hotkey _key;
    private readonly Action _changed;
    /// <summary>
    /// True from a click until a combination, Esc, Backspace or lost focus ends the recording.
    /// </summary>
    private bool _listening;

    public HotkeyBox(Hotkey key, Action changed)
    {
        _key = key;
        _changed = changed;
        Style = (Style)Application.Current.FindResource("Ghost");
        MinWidth = 190;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

        // Clears the active shortcuts while recording; Stop applies them again directly on cancel,
        // and through the change callback otherwise.
        Click += (_, _) => { _listening = true; App.Keys?.Clear(); Content = "Press the new shortcut…"; Focus(); };
        LostKeyboardFocus += (_, _) => { if (_listening) Stop(false); };
        PreviewKeyDown += (_, e) =>
        {
            if (!_listening) return;
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+C
            // arrives as System with SystemKey C.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Wait until the shortcut itself is down.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
                or Key.LWin or Key.RWin) return;
            if (key == Key.Escape) { Stop(false); return; }
            // Backspace stores 0 and 0, switching the shortcut off, and counts as a change.
            if (key == Key.Back) { _key.Mods = 0; _key.Key = 0; Stop(true); return; }

            var mods = Hotkeys.Mods(Keyboard.Modifiers);
            // WPF's Keyboard.Modifiers leaves Win out, so it is checked directly and added.
            if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin)) mods |= Native.Win;
            // A bare key without any modifier is ignored and recording continues.
            if (mods == 0) return;

            _key.Mods = mods;
            // Stored as a Win32 virtual-key code, not as a WPF Key value.
            _key.Key = KeyInterop.VirtualKeyFromKey(key);
            Stop(true);
        };

        Render();
    }

    private void Stop(bool changed)
    {
        _listening = false;
        Render();
        if (changed) _changed();
        else App.ApplyHotkeys();
    }

    public void Render() => Content = Hotkeys.Text(_key.Mods, _key.Key);
}
