using System.Runtime.InteropServices;

namespace PelteTo.Media.Desktop;

/// <summary>
/// The desktop that receives input: "Default" normally, "Winlogon" for the lock screen, Ctrl+Alt+Del and UAC prompts,
/// "Screen-saver" for the screen saver.
/// </summary>
public static partial class InputDesktop
{
    private const uint DesktopReadObjects = 0x0001;
    /// <summary>READOBJECTS, CREATEWINDOW, CREATEMENU, HOOKCONTROL, JOURNALRECORD, JOURNALPLAYBACK, ENUMERATE, WRITEOBJECTS, SWITCHDESKTOP.</summary>
    private const uint DesktopInputRights = 0x01FF;
    private const int UoiName = 2;

    /// <summary>The desktop this thread was attached to by <see cref="AttachThread"/>, closed when the next one replaces it.</summary>
    [ThreadStatic] private static nint _attached;

    /// <summary>
    /// Whether the input desktop is anything but "Default". A user process may not open the Winlogon desktop, so when
    /// it cannot be opened at all the answer is true, with an empty name.
    /// </summary>
    public static bool IsSecure(out string desktopName)
    {
        var name = Name();
        desktopName = name ?? "";
        return !string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves the calling thread to the input desktop, so the input a SYSTEM worker injects reaches whatever desktop is
    /// showing. False when the desktop cannot be opened or the thread cannot move (it owns windows or hooks).
    /// </summary>
    public static bool AttachThread()
    {
        nint desktop = OpenInputDesktop(0, false, DesktopInputRights);
        if (desktop == 0) return false;
        if (!SetThreadDesktop(desktop))
        {
            CloseDesktop(desktop);
            return false;
        }
        // The previous handle can only be closed now: a desktop still assigned to the thread cannot be closed.
        if (_attached != 0) CloseDesktop(_attached);
        _attached = desktop;
        return true;
    }

    /// <summary>The input desktop's name, or null when it cannot be opened.</summary>
    internal static unsafe string? Name()
    {
        nint desktop = OpenInputDesktop(0, false, DesktopReadObjects);
        if (desktop == 0) return null;
        try
        {
            const int Length = 256;
            char* name = stackalloc char[Length];
            return GetUserObjectInformationW(desktop, UoiName, name, Length * sizeof(char), out _) ? new string(name) : null;
        }
        finally { CloseDesktop(desktop); }
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial nint OpenInputDesktop(uint flags, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint desiredAccess);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetUserObjectInformationW(nint handle, int index, void* info, uint length, out uint needed);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetThreadDesktop(nint desktop);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseDesktop(nint desktop);
}
