using System.Runtime.InteropServices;
using PelteTo.Core.Logging;

namespace PelteTo.Core.Win32;

/// <summary>The Windows clipboard, as Unicode text. Changes are found by polling the clipboard sequence number, which
/// needs no window or message loop; the poll starts with the first subscriber.</summary>
public sealed partial class ClipboardMonitor : IClipboardService
{
    private const uint CfUnicodeText = 13;
    /// <summary>
    /// Memory handed to the clipboard must be moveable global memory.
    /// </summary>
    private const uint GmemMoveable = 0x0002;

    public static IClipboardService Instance { get; } = new ClipboardMonitor();

    private readonly object _lock = new();
    private Action? _changed;
    private Thread? _watcher;

    private ClipboardMonitor() { }

    public event Action Changed
    {
        add
        {
            lock (_lock)
            {
                _changed += value;
                // There is one watcher thread for the process's life; as a background thread it
                // never keeps the process alive.
                if (_watcher != null) return;
                _watcher = new Thread(Watch) { IsBackground = true, Name = "clipboard-watch" };
                _watcher.Start();
            }
        }
        remove { lock (_lock) _changed -= value; }
    }

    private void Watch()
    {
        // The starting number is the baseline, so content already on the clipboard raises no
        // event.
        uint seen = GetClipboardSequenceNumber();
        while (true)
        {
            // Several changes within one 500 ms poll raise a single event.
            Thread.Sleep(500);
            uint now = GetClipboardSequenceNumber();
            if (now == seen) continue;
            seen = now;
            Action? handlers;
            // Handlers run outside the lock, so a handler may subscribe or unsubscribe without
            // blocking.
            lock (_lock) handlers = _changed;
            // A throwing handler is logged and the poll goes on.
            try { handlers?.Invoke(); }
            catch (Exception e) { Log.E("Clipboard", "Change handler failed: " + e.Message); }
        }
    }

    public string? GetText()
    {
        // Null when the clipboard stays busy, holds no Unicode text, or cannot be locked.
        if (!Open()) return null;
        try
        {
            nint handle = GetClipboardData(CfUnicodeText);
            if (handle == 0) return null;
            nint data = GlobalLock(handle);
            if (data == 0) return null;
            try { return Marshal.PtrToStringUni(data); }
            finally { GlobalUnlock(handle); }
        }
        finally { CloseClipboard(); }
    }

    public void SetText(string text)
    {
        if (!Open()) throw new IOException("The clipboard is held by another program");
        try
        {
            // Emptying makes this process the clipboard's owner, which SetClipboardData requires.
            EmptyClipboard();
            // Bytes for the UTF-16 text plus a two-byte terminator: "abc" needs 8.
            nint handle = GlobalAlloc(GmemMoveable, (nuint)((text.Length + 1) * 2));
            if (handle == 0) throw new OutOfMemoryException("GlobalAlloc failed");
            nint data = GlobalLock(handle);
            Marshal.Copy(text.ToCharArray(), 0, data, text.Length);
            // The terminator goes right after the last char, at byte offset Length × 2.
            Marshal.WriteInt16(data, text.Length * 2, 0);
            GlobalUnlock(handle);
            // Once set, the clipboard owns the memory; only a refused handle is ours to free.
            if (SetClipboardData(CfUnicodeText, handle) == 0)
            {
                GlobalFree(handle);
                throw new IOException("SetClipboardData failed: " + Marshal.GetLastPInvokeError());
            }
        }
        finally { CloseClipboard(); }
    }

    /// <summary>Another program may hold the clipboard for a moment, so opening is retried briefly.</summary>
    private static bool Open()
    {
        // Up to 10 tries 20 ms apart, about 200 ms in all.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            // A zero owner means no window is needed.
            if (OpenClipboard(0)) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenClipboard(nint newOwner);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseClipboard();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EmptyClipboard();

    [LibraryImport("user32.dll")]
    private static partial nint GetClipboardData(uint format);

    /// <summary>
    /// SetLastError lets the failure path report GetLastPInvokeError.
    /// </summary>
    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial nint SetClipboardData(uint format, nint memory);

    [LibraryImport("user32.dll")]
    private static partial uint GetClipboardSequenceNumber();

    [LibraryImport("kernel32.dll")]
    private static partial nint GlobalAlloc(uint flags, nuint bytes);

    [LibraryImport("kernel32.dll")]
    private static partial nint GlobalFree(nint memory);

    [LibraryImport("kernel32.dll")]
    private static partial nint GlobalLock(nint memory);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GlobalUnlock(nint memory);
}
