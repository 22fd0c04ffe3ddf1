using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Swatch.Core;

/// <summary>Global shortcuts, and what comes of pressing one.</summary>
/// <remarks>
/// <para>The shortcuts are registered on a message-only window this class owns.</para>
///
/// <para>A registration Windows refuses is not fought over: one with the Windows key in it is
/// watched through the keyboard hook instead (<see cref="Watched"/>), and any other is left
/// out and reported (<see cref="Refused"/>).</para>
/// </remarks>
public sealed class Hotkeys : IDisposable
{
    /// <summary>
    /// Ids are handed out upwards from here on each Apply, so an id only ever maps to the shortcut
    /// registered under it in the current set.
    /// </summary>
    private const int FirstId = 0x5D00;

    /// <summary>
    /// Only the registrations Windows accepted are kept here, keyed by id, so MessageHook can turn
    /// a WM_HOTKEY back into a name.
    /// </summary>
    private readonly Dictionary<int, string> _ids = new();
    private readonly HwndSource _source;
    private readonly KeyWatch _watch;

    /// <summary>Raised with a shortcut's name when it is pressed.</summary>
    public event Action<string>? Pressed;

    /// <summary>The window the shortcuts arrive at.</summary>
    public nint Handle => _source.Handle;

    /// <summary>Shortcuts Windows refused, as the names they are bound as.</summary>
    public HashSet<string> Refused { get; } = new();

    /// <summary>How many shortcuts are held, registered with Windows or watched.</summary>
    public int Count => _ids.Count + Watched.Count;

    /// <summary>Those that are being watched by the keyboard hook rather than registered with
    /// Windows — the ones with the Windows key that Windows would not take.</summary>
    public HashSet<string> Watched { get; } = new();

    /// <summary>Whether the keyboard watch is running.</summary>
    public bool Watching => _watch.Running;

    public Hotkeys()
    {
        // A message-only window receives WM_HOTKEY but is never shown and never enumerated among
        // top-level windows.
        _source = new HwndSource(new HwndSourceParameters("Swatch.Hotkeys")
        {
            ParentWindow = new IntPtr(-3), // HWND_MESSAGE — a message-only window.
            Width = 0,
            Height = 0,
            WindowStyle = 0,
        });
        _source.AddHook(MessageHook);
        var dispatcher = _source.Dispatcher;
        // The hook calls back on its own thread, so the press is queued onto this window's
        // dispatcher, and Pressed is always raised on the same thread as a registered hotkey.
        _watch = new KeyWatch(action => dispatcher.BeginInvoke(() => Pressed?.Invoke(action)));
    }

    /// <summary>Registers these, as the name and the combination each is bound to, in place of
    /// those held before. One with no key is skipped. One Windows refuses is watched by the
    /// keyboard hook when it has the Windows key in it, and otherwise is listed in
    /// <see cref="Refused"/>.</summary>
    public void Apply(IEnumerable<(string Action, int Modifiers, int Key)> wanted)
    {
        // Every earlier registration is released before the new set is taken, because a
        // combination still held by this window would be refused when registered again.
        foreach (var id in _ids.Keys)
        {
            Native.UnregisterHotKey(_source.Handle, id);
        }
        _ids.Clear();
        Refused.Clear();
        Watched.Clear();

        // The hook is given the whole watched list at once, after the loop, so it never sees a
        // half-built set.
        var watch = new List<(int Modifiers, int Key, string Action)>();
        int next = FirstId;
        foreach (var (action, modifiers, key) in wanted)
        {
            // A key of 0 means unbound; it uses up no id and appears in neither Refused nor
            // Watched.
            if (key == 0)
            {
                continue; // no key, nothing to register
            }
            // The id is used up even when the registration fails, so ids stay unique for this
            // Apply, though not contiguous.
            var id = next++;
            // NoRepeat keeps a held combination to one WM_HOTKEY, matching the one-press-per-hold
            // rule the hook keeps.
            if (Native.RegisterHotKey(_source.Handle, id, modifiers | Native.NoRepeat, key))
            {
                _ids[id] = action;
                continue;
            }
            // Only combinations with the Windows key fall back to the hook; any other refusal is
            // usually another program holding the combination.
            if ((modifiers & Native.Win) != 0)
            {
                watch.Add((modifiers, key, action));
                Watched.Add(action);
            }
            else
            {
                Refused.Add(action);
            }
        }
        // Passing an empty list stops the hook thread, so a set with nothing refused costs no
        // hook.
        _watch.Set(watch);
    }

    /// <summary>
    /// Releases everything and stops the watch; the window itself stays open.
    /// </summary>
    public void Clear() => Apply([]);

    private nint MessageHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Ids not in the dictionary are left unhandled, for the window to deal with as it would.
        if (msg == Native.WmHotKey && _ids.TryGetValue((int)wParam, out var action))
        {
            handled = true;
            Pressed?.Invoke(action);
        }
        return 0;
    }

    public void Dispose()
    {
        // Unregistering needs the window handle, so it happens before the source is disposed.
        Clear();
        _watch.Dispose();
        _source.Dispose();
    }

    /// <summary>A combination in words, such as "Ctrl+Shift+C".</summary>
    public static string Text(int mods, int key)
    {
        if (key == 0)
        {
            return "None";
        }
        var parts = new List<string>();
        if ((mods & Native.Win) != 0) parts.Add("Win");
        if ((mods & Native.Ctrl) != 0) parts.Add("Ctrl");
        if ((mods & Native.Alt) != 0) parts.Add("Alt");
        if ((mods & Native.Shift) != 0) parts.Add("Shift");
        var k = KeyInterop.KeyFromVirtualKey(key);
        // Key.D0 to Key.D9 follow one another in WPF's Key enum, so this gives "0" to "9" rather
        // than "D0" to "D9".
        parts.Add(k is >= Key.D0 and <= Key.D9 ? (k - Key.D0).ToString() : k.ToString());
        return string.Join("+", parts);
    }

    /// <summary>The modifiers of a press, in <see cref="Native"/>'s reckoning.</summary>
    public static int Mods(ModifierKeys m) =>
        ((m & ModifierKeys.Control) != 0 ? Native.Ctrl : 0) |
        ((m & ModifierKeys.Alt) != 0 ? Native.Alt : 0) |
        ((m & ModifierKeys.Shift) != 0 ? Native.Shift : 0) |
        ((m & ModifierKeys.Windows) != 0 ? Native.Win : 0);
}
