using System.Runtime.InteropServices;

namespace PelteTo.Media.Desktop;

/// <summary>
/// Desktop Duplication only yields a frame when the screen changes, so a quiet screen gives none; moving the mouse
/// by one pixel is a change that nobody notices.
/// </summary>
public static partial class DesktopNudge
{
    private const uint InputMouse = 0;
    private const uint MouseEventMove = 0x0001;

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx, Dy;
        public uint MouseData, Flags, Time;
        public nint ExtraInfo;
    }

    /// <summary>INPUT with its union reduced to MOUSEINPUT, the union's largest member, so the size matches.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public MouseInput Mouse;
    }

    /// <summary>Moves the pointer one pixel right on even attempts and back left on odd ones, so it ends where it was.</summary>
    public static unsafe void Nudge(int attempt)
    {
        var input = new Input
        {
            Type = InputMouse,
            Mouse = new MouseInput { Dx = (attempt & 1) == 0 ? 1 : -1, Flags = MouseEventMove },
        };
        // A refused nudge (input blocked, no desktop) only means waiting longer for a frame.
        try { SendInput(1, &input, sizeof(Input)); }
        catch { }
    }

    [LibraryImport("user32.dll")]
    private static unsafe partial uint SendInput(uint count, Input* inputs, int size);
}
