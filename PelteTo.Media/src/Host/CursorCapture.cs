/*
 * Reads the pointer the screen now shows and turns its bitmaps into a PNG plus hotspot. Current
 * gives the cursor handle and whether it is visible, and Picture takes that handle: it copies the
 * mask and any colour bitmap out as top-down 32-bit BGRA through Pixels, builds RGBA with alpha
 * from the colour bitmap or else from the AND mask, and encodes it with Png, Chunk and Crc32. Once
 * GetIconInfo succeeds, Picture owns both returned bitmaps and the screen DC and frees them in its
 * finally block.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace PelteTo.Media.Host;

/// <summary>The pointer's shape as a PNG with its hotspot, for viewers that draw the cursor themselves (the capture
/// then leaves it out, so it moves without the video's delay).</summary>
internal static partial class CursorCapture
{
    private const int CursorShowing = 1;

    /// <summary>The cursor now shown; (0, false) when it cannot be read, as on a secure desktop.</summary>
    public static (nint Handle, bool Visible) Current()
    {
        // GetCursorInfo reads Size to know the structure's layout, so it must be set before the
        // call.
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info)) return (0, false);
        // A hidden cursor can still report a handle, so visibility needs both the showing flag and
        // a non-zero handle.
        return (info.Cursor, (info.Flags & CursorShowing) != 0 && info.Cursor != 0);
    }

    /// <summary>The cursor's picture; null when its bitmaps cannot be read.</summary>
    public static (byte[] Png, int HotX, int HotY)? Picture(nint cursor)
    {
        if (!GetIconInfo(cursor, out IconInfo icon)) return null;
        nint screen = GetDC(0);
        try
        {
            // The width from the mask serves both branches; in the monochrome branch maskHeight is
            // the doubled height.
            var mask = Pixels(screen, icon.Mask, out int width, out int maskHeight);
            if (mask == null) return null;
            byte[] rgba;
            int height;
            if (icon.Color != 0 && Pixels(screen, icon.Color, out _, out height) is { } color)
            {
                // Colour cursors carry alpha; old ones leave it zero and rely on the AND mask instead.
                bool hasAlpha = false;
                // One non-zero alpha byte anywhere makes the colour bitmap's alpha used for every
                // pixel; all zeros means it carries none.
                for (int i = 3; i < color.Length; i += 4) hasAlpha |= color[i] != 0;
                rgba = new byte[width * height * 4];
                for (int i = 0; i < width * height; i++)
                {
                    // GetDIBits gives BGRA, so bytes 0 and 2 are swapped to make RGBA.
                    rgba[i * 4] = color[i * 4 + 2];
                    rgba[i * 4 + 1] = color[i * 4 + 1];
                    rgba[i * 4 + 2] = color[i * 4];
                    // Without alpha, the AND mask decides: zero means opaque, set means
                    // transparent.
                    rgba[i * 4 + 3] = hasAlpha ? color[i * 4 + 3] : (byte)(mask[i * 4] == 0 ? 255 : 0);
                }
            }
            else
            {
                // Monochrome: the mask holds the AND half above the XOR half. Inverting pixels cannot be drawn, so
                // they show black.
                height = maskHeight / 2;
                // A 32x64 mask gives a 32x32 cursor; each pixel's XOR value lies width*height
                // pixels after its AND value.
                rgba = new byte[width * height * 4];
                for (int i = 0; i < width * height; i++)
                {
                    bool and = mask[i * 4] != 0, xor = mask[(i + width * height) * 4] != 0;
                    // AND 0 with XOR 1 is white, AND 0 with XOR 0 is black, and AND 1 with XOR 1
                    // (invert) falls to black.
                    byte value = !and && xor ? (byte)255 : (byte)0;
                    rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = value;
                    // Only AND 1 with XOR 0, the screen showing through, is transparent.
                    rgba[i * 4 + 3] = and && !xor ? (byte)0 : (byte)255;
                }
            }
            return (Png(width, height, rgba), icon.HotX, icon.HotY);
        }
        finally
        {
            ReleaseDC(0, screen);
            if (icon.Mask != 0) DeleteObject(icon.Mask);
            if (icon.Color != 0) DeleteObject(icon.Color);
        }
    }

    /// <summary>A bitmap's pixels as top-down 32-bit BGRA.</summary>
    private static byte[]? Pixels(nint dc, nint bitmap, out int width, out int height)
    {
        var header = new BitmapInfoHeader { Size = Marshal.SizeOf<BitmapInfoHeader>() };
        // With no buffer, GetDIBits only fills in the size.
        if (GetDIBits(dc, bitmap, 0, 0, null, ref header, 0) == 0) { width = height = 0; return null; }
        (width, height) = (header.Width, Math.Abs(header.Height));
        // A negative height asks for top-down rows, and 32 bits per pixel leaves rows without
        // padding, so the buffer is exactly width*height*4.
        header = new BitmapInfoHeader { Size = header.Size, Width = width, Height = -height, Planes = 1, BitCount = 32 };
        var pixels = new byte[width * height * 4];
        return GetDIBits(dc, bitmap, 0, (uint)height, pixels, ref header, 0) == 0 ? null : pixels;
    }

    /// <summary>An 8-bit RGBA PNG: signature, IHDR, one zlib IDAT with no row filters, IEND.</summary>
    internal static byte[] Png(int width, int height, byte[] rgba)
    {
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Bit depth 8 and colour type 6 mean 8-bit RGBA; the remaining zero bytes select deflate,
        // no filtering method variants and no interlace.
        header[8] = 8;
        header[9] = 6;
        Chunk(png, "IHDR", header);
        var image = new MemoryStream();
        using (var zlib = new ZLibStream(image, CompressionLevel.Fastest, leaveOpen: true))
            for (int y = 0; y < height; y++)
            {
                // Each scanline starts with filter type 0, meaning the row's bytes are stored as
                // they are.
                zlib.WriteByte(0);
                zlib.Write(rgba, y * width * 4, width * 4);
            }
        Chunk(png, "IDAT", image.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        // Twelve extra bytes hold the length, the four-letter type and the CRC.
        var buffer = new byte[12 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
        for (int i = 0; i < 4; i++) buffer[4 + i] = (byte)type[i];
        data.CopyTo(buffer, 8);
        // The CRC covers the type and the data but not the length, as PNG requires.
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(8 + data.Length), Crc32(buffer.AsSpan(4, 4 + data.Length)));
        png.Write(buffer);
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        // The reflected CRC-32 used by PNG: start from all ones, polynomial 0xEDB88320 per bit,
        // and invert the result.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size, Flags;
        public nint Cursor;
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public int IsIcon, HotX, HotY;
        public nint Mask, Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetCursorInfo(ref CursorInfo info);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetIconInfo(nint icon, out IconInfo info);

    [LibraryImport("user32.dll")]
    private static partial nint GetDC(nint window);

    [LibraryImport("user32.dll")]
    private static partial int ReleaseDC(nint window, nint dc);

    [LibraryImport("gdi32.dll")]
    private static partial int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[]? bits, ref BitmapInfoHeader info, uint usage);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteObject(nint handle);
}
