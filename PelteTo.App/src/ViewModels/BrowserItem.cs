/*
 * Wraps a remote SFTP entry for display, deriving its name, size text ("folder" for directories),
 * relative date, a combined secondary line, and a tint brush chosen by file extension. Tints come
 * from a static cache shared by all items, so each distinct hex string is parsed into a brush only
 * once.
 */
using System.IO;
using System.Windows.Media;
using PelteTo.Core.Sftp;

namespace PelteTo.App.ViewModels;

public sealed record BrowserItem(RemoteEntry Entry)
{
    public string Name => Entry.Name;
    public bool IsDirectory => Entry.IsDirectory;
    public string SizeText => Entry.IsDirectory ? "folder" : BrowserLogic.FormatBytes(Entry.Size);
    public string DateText => BrowserLogic.RelativeDate(Entry.Modified);
    public string Secondary => $"{SizeText}  ·  {DateText}";

    private static readonly Dictionary<string, Brush> Brushes = new();
    public Brush Tint => TintBrush(TypeHex(Name, IsDirectory));

    private static string TypeHex(string name, bool isDirectory)
    {
        if (isDirectory) return "#E3B75E";
        // For "photo.jpg" the extension becomes "JPG"; a name without an extension gives an empty
        // string and falls through to the default color.
        var ext = Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
        return ext switch
        {
            "JPG" or "PNG" or "GIF" or "BMP" or "SVG" or "JPEG" or "WEBP" or "HEIC" => "#87AE87",
            "MP4" or "MKV" or "MOV" or "AVI" or "3GP" or "WEBM" => "#D9A46B",
            "MP3" or "M4A" or "AAC" or "WAV" or "OGG" or "FLAC" or "OPUS" => "#A98BC0",
            "PDF" => "#C97B72",
            "DOC" or "DOCX" or "TXT" or "RTF" or "ODT" or "MD" => "#8494C0",
            "XLS" or "XLSX" or "CSV" or "ODS" => "#7BAAA5",
            "PPT" or "PPTX" or "ODP" => "#D09A82",
            "ZIP" or "RAR" or "7Z" or "TAR" or "GZ" or "XZ" => "#A58B7C",
            "APK" => "#A3BD84",
            _ => "#9AA6AE",
        };
    }

    private static Brush TintBrush(string hex)
    {
        if (Brushes.TryGetValue(hex, out var b)) return b;
        var brush = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, which lets one cached instance be shared across
        // every item.
        brush.Freeze();
        Brushes[hex] = brush;
        return brush;
    }
}
