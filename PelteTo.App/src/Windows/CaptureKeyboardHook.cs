using System.Runtime.InteropServices;

namespace PelteTo.App.Windows;

/// <summary>
/// While a remote input capture is active, grab keystrokes on the Windows side,
/// including the shell/app shortcuts the WPF window never sees because
/// DWM/Explorer consumes them first (Win+Tab, Win+L, Win+D, Win+E, Win+R,
/// Alt+Tab, Alt+F4...), and forward them to the peer.
///
/// Modifier combinations take the same V2 special-key path the toolbar uses, so
/// they work cross-OS regardless of the peer's keyboard settings. Plain typing
/// without Ctrl/Alt/Win is left to the window.
///
/// <b>Hard escape (never forwarded, applied before any grabbing):</b> Alt+Esc
/// ends the capture; Alt+Enter (without Ctrl/Win) runs the optional Alt+Enter
/// action.
///
/// The Win keys themselves are never delivered to Windows while the hook is in
/// place.
/// </summary>
internal sealed class CaptureKeyboardHook : IDisposable
{
    public delegate void ForwardChord(string? text, int? specialKey, bool ctrl, bool alt, bool shift, bool win);

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    private readonly Func<bool> _captured;
    private readonly ForwardChord _forward;
    private readonly Action _release;
    private readonly Action? _altEnter;
    private nint _hook;
    private LowLevelKeyboardProc? _proc;
    // A swallowed key never reaches the async key state, so whether Win is down is kept here.
    private bool _winHeld;

    public CaptureKeyboardHook(Func<bool> captured, ForwardChord forward, Action release, Action? altEnter = null)
    {
        _captured = captured;
        _forward = forward;
        _release = release;
        _altEnter = altEnter;
    }

    public void Install()
    {
        if (_hook != nint.Zero) return;
        // The delegate is kept in a field so the GC cannot collect it while Windows still holds
        // the unmanaged callback pointer.
        _proc = Callback;
        _hook = SetWindowsHookExW(WhKeyboardLl, _proc, GetModuleHandleW(nint.Zero), 0);
    }

    public void Remove()
    {
        if (_hook == nint.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
        _proc = null;
        // Win may be let go while no hook sees it.
        _winHeld = false;
    }

    public void Dispose() => Remove();

    private nint Callback(int nCode, nint wParam, nint lParam)
    {
        // Negative nCode must be passed straight on; when capture is off every key goes through
        // untouched.
        if (nCode < 0 || !_captured())
            return CallNextHookEx(_hook, nCode, wParam, lParam);

        bool down = wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN;
        // The first field of the low-level hook struct is the virtual-key code, read directly from
        // lParam.
        uint vk = (uint)Marshal.ReadInt32(lParam);
        // VK_LWIN / VK_RWIN are swallowed so the Start menu never opens while capturing.
        if (vk is 0x5B or 0x5C) { _winHeld = down; return 1; }
        // Bare Shift/Ctrl/Alt presses pass through so Windows keeps their state, which Held() then
        // reads for later keys.
        bool isModifierOnly = vk is 0x10 or 0x11 or 0x12 or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5;
        if (isModifierOnly) return CallNextHookEx(_hook, nCode, wParam, lParam);

        // Modifier state comes from GetAsyncKeyState because the hook struct carries no modifier
        // flags; Win's, which the hook swallows, from the presses it saw.
        bool ctrl = Held(0x11);
        bool alt = Held(0x12);
        bool shift = Held(0x10);
        bool win = _winHeld;

        // Hard escape first: Alt+Esc ends the capture. Never forwarded.
        if (down && vk == 0x1B && alt)
        {
            _release();
            return 1;
        }
        // Only fires when a handler was given; otherwise Alt+Enter falls through to the chord path
        // and is forwarded as Return.
        if (down && vk == 0x0D && alt && !ctrl && !win && _altEnter != null)
        {
            _altEnter();
            return 1;
        }

        // AltGr arrives as Ctrl + right Alt; leave character composition to Windows.
        bool altGr = ctrl && Held(0xA5);
        // Key-downs of grabbed chords are forwarded and swallowed below; their key-ups, plain keys
        // without Ctrl/Alt/Win, and AltGr reach the window.
        if (down && (win || ((ctrl || alt) && !altGr)))
        {
            int? special = SpecialKeyForVk(vk);
            if (special != null)
            {
                _forward(null, special, ctrl, alt, shift, win);
            }
            else
            {
                // Send the base letter/digit; the peer's Unicode synthesis
                // reproduces it. Shift is reapplied from the flags.
                uint character = MapVirtualKeyW(vk, MAPVK_VK_TO_CHAR) & 0xFFFF;
                // Keys with no character mapping and no special index are dropped, yet still
                // swallowed by the return below.
                if (character != 0)
                {
                    // Lowercase so Shift is applied once on the peer from the flag, not baked into
                    // the character.
                    string ch = char.ToLowerInvariant((char)character).ToString();
                    _forward(ch, null, ctrl, alt, shift, win);
                }
            }
            // Returning nonzero stops Windows and other hooks from also acting on the chord.
            return 1;
        }

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>Windows VK code → the portable V2 special-key index.</summary>
    internal static int? SpecialKeyForVk(uint vk) => vk switch
    {
        0x08 => 1,    // VK_BACK → Backspace
        0x09 => 2,    // VK_TAB → Tab
        0x25 => 4,    // VK_LEFT
        0x26 => 5,    // VK_UP
        0x27 => 6,    // VK_RIGHT
        0x28 => 7,    // VK_DOWN
        0x21 => 8,    // VK_PRIOR → PageUp
        0x22 => 9,    // VK_NEXT → PageDown
        0x24 => 10,   // VK_HOME
        0x23 => 11,   // VK_END
        0x0D => 12,   // VK_RETURN → Return
        0x2E => 13,   // VK_DELETE → Delete
        0x1B => 14,   // VK_ESCAPE → Escape
        0x2C => 15,   // VK_SNAPSHOT (Print Screen)
        >= 0x70 and <= 0x7B => 21 + (int)(vk - 0x70),   // VK_F1..VK_F12 → F1..F12
        _ => null,
    };

    /// <summary>
    /// The high bit set means the key is down at the moment of the call.
    /// </summary>
    private static bool Held(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    private const int WhKeyboardLl = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const uint MAPVK_VK_TO_CHAR = 2;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int idHook, LowLevelKeyboardProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint code, uint mapType);

    [DllImport("kernel32.dll")]
    private static extern nint GetModuleHandleW(nint name);
}
