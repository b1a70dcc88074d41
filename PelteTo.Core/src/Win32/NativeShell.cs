using System.Runtime.InteropServices;

namespace PelteTo.Core.Win32;

/// <summary>Sounds and the user's folders.</summary>
public static partial class NativeShell
{
    private const uint MbIconExclamation = 0x30;
    private const uint SndAsync = 0x0001, SndNoDefault = 0x0002, SndFilename = 0x00020000;

    /// <summary>The Downloads folder in the user's profile.</summary>
    public static string DownloadsDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    public static void Beep() => MessageBeep(MbIconExclamation);

    /// <summary>Starts playing the file and returns at once; a missing file stays silent.</summary>
    public static void PlayWavAsync(string path) => PlaySound(path, 0, SndAsync | SndNoDefault | SndFilename);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool MessageBeep(uint type);

    [LibraryImport("winmm.dll", EntryPoint = "PlaySoundW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PlaySound(string path, nint module, uint flags);
}
