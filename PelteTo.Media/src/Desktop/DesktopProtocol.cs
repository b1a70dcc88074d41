using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace PelteTo.Media.Desktop;

/// <summary>
/// The desktop host's pipe protocol. Every message is [u8 type][BE u32 length][payload].
///   PelteTo.DesktopHost.v1 (service → app):  Offer, a <see cref="DesktopHostClient.WorkerOffer"/> as JSON.
///   PelteTo.Unattended.v1  (service → app):  Offer with no payload, once the login-screen agent has gone.
///   the worker's pipe, app → worker:         Options (DesktopCaptureOptions as JSON), then Input (a packet's JSON).
///   the worker's pipe, worker → app:         AccessUnit ([u8 keyframe][length-prefixed NAL units]), then Ended (UTF-8).
/// </summary>
public static partial class DesktopProtocol
{
    public const string ServicePipe = "PelteTo.DesktopHost.v1";
    public const string UnattendedPipe = "PelteTo.Unattended.v1";
    public const byte Offer = 1, Options = 2, AccessUnit = 3, Ended = 4, Input = 5;

    /// <summary>Larger than any access unit; a bigger length means the stream is not this protocol.</summary>
    private const int MaxPayload = 64 * 1024 * 1024;

    /// <summary>
    /// A pipe served by SYSTEM that the signed-in user may open: the service runs in session 0 and its clients in
    /// the users' sessions, whom the default ACL would turn away.
    /// </summary>
    public static NamedPipeServerStream Server(string name)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>The process at the other end, from the pipe itself rather than from anything it says.</summary>
    public static uint ClientPid(NamedPipeServerStream pipe) =>
        GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint pid)
            ? pid : throw new IOException("GetNamedPipeClientProcessId failed: " + Marshal.GetLastPInvokeError());

    public static uint ServerPid(NamedPipeClientStream pipe) =>
        GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint pid)
            ? pid : throw new IOException("GetNamedPipeServerProcessId failed: " + Marshal.GetLastPInvokeError());

    /// <summary>Writes one message in a single write; callers that share a stream between threads serialise.</summary>
    public static async Task Write(Stream stream, byte type, byte[] payload, CancellationToken cancel)
    {
        var message = new byte[5 + payload.Length];
        message[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(1), (uint)payload.Length);
        payload.CopyTo(message, 5);
        await stream.WriteAsync(message, cancel);
        await stream.FlushAsync(cancel);
    }

    /// <summary>The next message, or null when the other end closed the pipe.</summary>
    public static async Task<(byte Type, byte[] Payload)?> Read(Stream stream, CancellationToken cancel)
    {
        var header = new byte[5];
        if (await stream.ReadAtLeastAsync(header, 5, throwOnEndOfStream: false, cancel) < 5) return null;
        uint length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(1));
        if (length > MaxPayload) throw new InvalidDataException($"Message of {length} bytes");
        var payload = new byte[length];
        if (await stream.ReadAtLeastAsync(payload, payload.Length, throwOnEndOfStream: false, cancel) < payload.Length)
            return null;
        return (header[0], payload);
    }

    public static byte[] Json<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);

    public static T FromJson<T>(byte[] json) =>
        JsonSerializer.Deserialize<T>(json) ?? throw new InvalidDataException("Empty " + typeof(T).Name);

    /// <summary>
    /// A manual-reset event that only SYSTEM may open: it signals between the service and the workers and agent it
    /// starts, which all run as SYSTEM, and no user process may set or wait on it.
    /// </summary>
    public static EventWaitHandle PrivateEvent(string name)
    {
        var security = new EventWaitHandleSecurity();
        security.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            EventWaitHandleRights.FullControl, AccessControlType.Allow));
        return EventWaitHandleAcl.Create(false, EventResetMode.ManualReset, name, out _, security);
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeClientProcessId(nint pipe, out uint clientProcessId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeServerProcessId(nint pipe, out uint serverProcessId);
}
