using System.IO;

namespace PelteTo.Core.Protocol;

internal static class LineIo
{
    /// <summary>
    /// Reads one \n-terminated, UTF-8 line without buffering past it, so the
    /// caller stays free to read the encrypted stream afterwards. The timeout
    /// only applies while this reads; the socket's own timeout is restored.
    /// </summary>
    public static string ReadSingleLine(
        System.Net.Sockets.Socket socket,
        Stream stream,
        int timeoutMs = 10_000,
        int maxBytes = 1024 * 512)
    {
        // The socket timeout is swapped only for the duration of this read and put back in the
        // finally block.
        var previous = socket.ReceiveTimeout;
        socket.ReceiveTimeout = timeoutMs;
        try
        {
            var line = new MemoryStream();
            while (true)
            {
                // Reads byte by byte on purpose: a buffered reader could consume bytes meant for
                // whoever reads the stream next.
                var b = stream.ReadByte();
                if (b < 0)
                {
                    // End of stream with partial data returns that data as the final line; with
                    // none at all it is an error.
                    if (line.Length == 0)
                        throw new IOException("Connection closed before a line arrived");
                    break;
                }
                if (b == (byte)'\n') break;
                line.WriteByte((byte)b);
                // Caps memory use against a peer that never sends a newline; the default allows
                // 512 KiB.
                if (line.Length > maxBytes)
                    throw new IOException($"Line exceeds {maxBytes} bytes");
            }

            var raw = line.GetBuffer().AsSpan(0, (int)line.Length);
            // Tolerates CRLF endings by dropping one trailing carriage return.
            if (raw.Length > 0 && raw[^1] == (byte)'\r')
                raw = raw[..^1];
            return System.Text.Encoding.UTF8.GetString(raw);
        }
        finally
        {
            try { socket.ReceiveTimeout = previous; } catch { }
        }
    }
}
