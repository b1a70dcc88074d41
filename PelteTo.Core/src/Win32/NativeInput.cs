using System.Runtime.InteropServices;
using PelteTo.Core.Logging;
using PelteTo.Core.Protocol;

namespace PelteTo.Core.Win32;

/// <summary>
/// Injects a device's input with SendInput: keys from kdeconnect.mousepad.request, and the pointer and wheel from
/// kdeconnect.remotedisplay.input, whose x and y run from 0 to 1 across the screen being shown.
/// </summary>
public static partial class NativeInput
{
    private const uint InputMouse = 0, InputKeyboard = 1;
    private const uint KeyUp = 0x0002, KeyUnicode = 0x0004;
    private const uint MouseMove = 0x0001, LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010,
        MiddleDown = 0x0020, MiddleUp = 0x0040, Wheel = 0x0800, HWheel = 0x01000, VirtualDesk = 0x4000, Absolute = 0x8000;
    private const ushort VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12, VkLWin = 0x5B;
    private const int WheelDelta = 120;

    /// <summary>The device's special-key codes (as CaptureKeyboardHook sends them) to virtual keys.</summary>
    private static ushort? VirtualKeyFor(int specialKey) => specialKey switch
    {
        1 => 0x08, 2 => 0x09, 4 => 0x25, 5 => 0x26, 6 => 0x27, 7 => 0x28, 8 => 0x21, 9 => 0x22,
        10 => 0x24, 11 => 0x23, 12 => 0x0D, 13 => 0x2E, 14 => 0x1B, 15 => 0x2C,
        >= 21 and <= 32 => (ushort)(0x70 + specialKey - 21),
        _ => null,
    };

    /// <summary>Types a mousepad request: its text, or its special key, with the ctrl, alt, shift and super flags held.</summary>
    public static void Key(NetworkPacket packet)
    {
        var modifiers = new List<ushort>();
        if (packet.GetBoolean("ctrl")) modifiers.Add(VkControl);
        if (packet.GetBoolean("alt")) modifiers.Add(VkMenu);
        if (packet.GetBoolean("shift")) modifiers.Add(VkShift);
        if (packet.GetBoolean("super")) modifiers.Add(VkLWin);
        var inputs = new List<Input>();
        if (packet.Has("specialKey"))
        {
            if (VirtualKeyFor(packet.GetInt("specialKey")) is not { } vk) return;
            Chord(inputs, modifiers, vk);
        }
        else
        {
            foreach (char c in packet.GetString("key"))
            {
                short scan = modifiers.Count > 0 ? VkKeyScanW(c) : (short)-1;
                // A shortcut such as Ctrl+C needs the key itself; plain text goes in as characters, whatever the layout.
                if (scan != -1) Chord(inputs, modifiers, (ushort)(scan & 0xFF));
                else
                {
                    inputs.Add(KeyInput(0, c, KeyUnicode));
                    inputs.Add(KeyInput(0, c, KeyUnicode | KeyUp));
                }
            }
        }
        Send(inputs);
    }

    private static void Chord(List<Input> inputs, List<ushort> modifiers, ushort vk)
    {
        foreach (ushort m in modifiers) inputs.Add(KeyInput(m, 0, 0));
        inputs.Add(KeyInput(vk, 0, 0));
        inputs.Add(KeyInput(vk, 0, KeyUp));
        for (int i = modifiers.Count - 1; i >= 0; i--) inputs.Add(KeyInput(modifiers[i], 0, KeyUp));
    }

    /// <summary>
    /// Moves, clicks or scrolls on the given screen (its GDI device name; empty for the primary). Phases: "move",
    /// "down"/"up" (left button), "rightDown"/"rightUp", "middleDown"/"middleUp"; or scrollX/scrollY in notches.
    /// </summary>
    public static void Pointer(NetworkPacket packet, string monitor)
    {
        if (packet.Has("scrollX") || packet.Has("scrollY"))
        {
            double x = packet.GetDouble("scrollX", 0), y = packet.GetDouble("scrollY", 0);
            var scroll = new List<Input>();
            if (y != 0) scroll.Add(MouseInput(0, 0, (int)Math.Round(y * WheelDelta), Wheel));
            if (x != 0) scroll.Add(MouseInput(0, 0, (int)Math.Round(x * WheelDelta), HWheel));
            Send(scroll);
            return;
        }
        uint button = packet.GetString("phase") switch
        {
            "down" => LeftDown, "up" => LeftUp, "rightDown" => RightDown, "rightUp" => RightUp,
            "middleDown" => MiddleDown, "middleUp" => MiddleUp, _ => 0,
        };
        var (left, top, width, height) = ScreenBounds(monitor);
        double nx = Math.Clamp(packet.GetDouble("x", 0), 0, 1), ny = Math.Clamp(packet.GetDouble("y", 0), 0, 1);
        // Absolute coordinates run from 0 to 65535 across the whole virtual desktop.
        int vx = GetSystemMetrics(76), vy = GetSystemMetrics(77), vw = GetSystemMetrics(78), vh = GetSystemMetrics(79);
        int dx = (int)((left + nx * (width - 1) - vx) * 65535 / Math.Max(1, vw - 1));
        int dy = (int)((top + ny * (height - 1) - vy) * 65535 / Math.Max(1, vh - 1));
        var inputs = new List<Input> { MouseInput(dx, dy, 0, MouseMove | Absolute | VirtualDesk) };
        if (button != 0) inputs.Add(MouseInput(0, 0, 0, button));
        Send(inputs);
    }

    /// <summary>A screen's place on the virtual desktop; the primary one starts at the origin.</summary>
    private static (int Left, int Top, int Width, int Height) ScreenBounds(string monitor)
    {
        if (monitor.Length > 0)
        {
            // DEVMODEW: dmSize at 68, dmPosition at 76, dmPelsWidth and dmPelsHeight at 172 and 176.
            var mode = new byte[220];
            BitConverter.TryWriteBytes(mode.AsSpan(68), (ushort)mode.Length);
            if (EnumDisplaySettingsW(monitor, -1, mode))
                return (BitConverter.ToInt32(mode, 76), BitConverter.ToInt32(mode, 80),
                    BitConverter.ToInt32(mode, 172), BitConverter.ToInt32(mode, 176));
        }
        return (0, 0, GetSystemMetrics(0), GetSystemMetrics(1));
    }

    private static Input KeyInput(ushort vk, ushort scan, uint flags) =>
        new() { Type = InputKeyboard, U = new InputUnion { Key = new KeybdInput { Vk = vk, Scan = scan, Flags = flags } } };

    private static Input MouseInput(int dx, int dy, int data, uint flags) =>
        new() { Type = InputMouse, U = new InputUnion { Mouse = new MouseInputData { Dx = dx, Dy = dy, MouseData = data, Flags = flags } } };

    private static void Send(List<Input> inputs)
    {
        if (inputs.Count == 0) return;
        var array = inputs.ToArray();
        // Fewer events than given means UIPI or a secure desktop refused them.
        if (SendInput((uint)array.Length, array, Marshal.SizeOf<Input>()) != array.Length)
            Log.W("Input", "SendInput was refused: " + Marshal.GetLastPInvokeError());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion U;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInputData Mouse;
        [FieldOffset(0)] public KeybdInput Key;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInputData
    {
        public int Dx, Dy, MouseData;
        public uint Flags, Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags, Time;
        public nint ExtraInfo;
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    private static partial uint SendInput(uint count, [In] Input[] inputs, int size);

    [LibraryImport("user32.dll")]
    private static partial short VkKeyScanW(ushort c);

    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetrics(int index);

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EnumDisplaySettingsW(string deviceName, int modeNum, [In, Out] byte[] devMode);
}
