using System.Runtime.InteropServices;

namespace Swatch.Core;

/// <summary>Keys with a Windows key in them, which Windows will not register, watched through
/// a low-level keyboard hook instead.</summary>
/// <remarks>
/// <para>A matching press is swallowed and reported; a masking keystroke is sent so that
/// Windows does not act on the Windows key being released.</para>
///
/// <para>The hook runs on its own thread, which is stopped when there is nothing left to
/// watch.</para>
/// </remarks>
internal sealed class KeyWatch : IDisposable
{
    /// <summary>Our own key events carry this, so the hook does not see its own.</summary>
    private static readonly nint Tag = (nint)0x53574348; // "SWCH"

    /// <summary>
    /// Shape of a low-level keyboard hook procedure; a nonzero return from it swallows the key.
    /// </summary>
    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public int vkCode, scanCode, flags, time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public int message;
        public nint wParam, lParam;
        public int time, x, y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, int thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG msg, nint hwnd, int min, int max);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(int thread, int msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string name);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte key, byte scan, int flags, nint extra);

    private const int WH_KEYBOARD_LL = 13;
    /// <summary>
    /// The SYS variants arrive while Alt is down, so both kinds have to be matched.
    /// </summary>
    private const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    private const int WM_QUIT = 0x12;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_RWIN = 0x5C;
    private const byte MaskKey = 0xE8; // unassigned, so the keystroke is invisible to an application

    private readonly Action<string> _pressed;
    /// <summary>
    /// The array is swapped whole and read once per keystroke by the hook thread, so no lock is
    /// needed there.
    /// </summary>
    private volatile (int Modifiers, int Key, string Action)[] _wanted = [];
    private readonly object _gate = new();
    private Thread? _thread;
    private int _threadId;
    private volatile bool _running;
    /// <summary>
    /// Virtual-key code of the matched key still held down, or 0; only the hook thread touches it
    /// while the hook runs.
    /// </summary>
    private int _held;

    public KeyWatch(Action<string> pressed) => _pressed = pressed;

    /// <summary>Whether the watch has the keyboard — its thread started and the hook was
    /// taken.</summary>
    public bool Running => _running;

    /// <summary>Watches these combinations, and stops when there is nothing to watch.</summary>
    public void Set(IReadOnlyList<(int Modifiers, int Key, string Action)> wanted)
    {
        lock (_gate)
        {
            // A copy, so a caller changing its list afterwards cannot affect the hook thread.
            _wanted = [.. wanted];
            if (wanted.Count > 0 && _thread is null)
            {
                Start();
            }
            else if (wanted.Count == 0 && _thread is not null)
            {
                Stop();
            }
        }
    }

    private void Start()
    {
        // Start waits for the thread to try the hook, so Running is settled when Set returns,
        // unless two seconds pass first.
        var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            _threadId = GetCurrentThreadId();
            // Kept alive for the whole of the run, as Windows calls it and a collected
            // delegate is a crash on the next keystroke.
            HookProc callback = Callback;
            // A low-level hook is global; with thread 0 it needs a module handle, and this
            // process's own is used.
            var hook = SetWindowsHookEx(WH_KEYBOARD_LL, callback, GetModuleHandle(null!), 0);
            _running = hook != 0;
            // When the hook fails, the thread ends here, _running stays false and the combinations
            // are not watched.
            if (hook == 0)
            {
                Log.Write("The keyboard could not be watched for Windows' own shortcuts (error " + Marshal.GetLastWin32Error() + ").");
            }
            ready.Set();
            if (hook == 0)
            {
                return;
            }
            // A low-level hook is called only while its thread pumps messages; the loop ends when
            // WM_QUIT arrives.
            while (GetMessage(out _, 0, 0, 0) > 0) { }
            UnhookWindowsHookEx(hook);
            _running = false;
            GC.KeepAlive(callback);
        })
        { IsBackground = true, Name = "Swatch shortcut watch" };
        _thread.Start();
        ready.Wait(TimeSpan.FromSeconds(2));
    }

    private void Stop()
    {
        var t = _thread;
        // Cleared first, so a later Set sees no thread and starts a fresh one.
        _thread = null;
        if (t is null)
        {
            return;
        }
        // When the hook was never taken, the thread has already returned, and there is no loop to
        // post to.
        if (_running)
        {
            PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        }
        t.Join(TimeSpan.FromSeconds(2));
        // Reset so that a key held across a restart is not taken for a repeat.
        _held = 0;
    }

    /// <summary>Whether a key is currently down, by <b>GetAsyncKeyState</b>.</summary>
    private static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    /// <summary>The modifiers that are down.</summary>
    private static int ModsNow() =>
        (Down(VK_CONTROL) ? Native.Ctrl : 0) |
        (Down(VK_MENU) ? Native.Alt : 0) |
        (Down(VK_SHIFT) ? Native.Shift : 0) |
        (Down(VK_LWIN) || Down(VK_RWIN) ? Native.Win : 0);

    private nint Callback(int code, nint wParam, nint lParam)
    {
        // A negative code must be passed straight on without being looked at.
        if (code >= 0)
        {
            var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            var msg = (int)wParam;
            // Mask keystrokes sent from here carry Tag and go through untouched, so they cannot
            // match or clear _held.
            if (k.dwExtraInfo != Tag)
            {
                if (msg is WM_KEYDOWN or WM_SYSKEYDOWN)
                {
                    // Auto-repeat sends more downs with the same code; they are swallowed so that
                    // the action fires once.
                    if (k.vkCode == _held)
                    {
                        return 1; // the repeats of a held key — one press per hold, as a hotkey is
                    }
                    var wanted = _wanted;
                    // Presses of modifiers alone never match; 160 to 165 are the left and right
                    // Shift, Ctrl and Alt codes.
                    if (wanted.Length > 0 && k.vkCode is not (VK_SHIFT or VK_CONTROL or VK_MENU or VK_LWIN or VK_RWIN or 160 or 161 or 162 or 163 or 164 or 165)
                        && ModsNow() is var mods)
                    {
                        foreach (var (wantedMods, key, action) in wanted)
                        {
                            if (k.vkCode == key && mods == wantedMods)
                            {
                                _held = key;
                                // A masking keystroke, so that Windows does not open the Start
                                // menu when the Windows key is released.
                                keybd_event(MaskKey, 0, 0, Tag);
                                // Flag 2 is key-up; the down and up together make a complete
                                // keystroke between the Windows key's down and its release.
                                keybd_event(MaskKey, 0, 2, Tag);
                                _pressed(action);
                                return 1; // not passed on: the key is the application's, and not Windows' to act on
                            }
                        }
                    }
                }
                else if (msg is WM_KEYUP or WM_SYSKEYUP && k.vkCode == _held)
                {
                    _held = 0;
                    // The up of a swallowed down is swallowed too, so applications never see an
                    // unpaired key-up.
                    return 1; // so that the up goes to nothing, as the down did
                }
            }
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }

    public void Dispose() => Set([]);
}
