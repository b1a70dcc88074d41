using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelteTo.Media.Win32;

/// <summary>
/// The Sunshine virtual display driver (hardware id Root\SunshineVirtualDisplay), controlled through its broker
/// service (virtualdisplay_broker.exe). Assumed: the broker serves the local named pipe <c>virtualdisplay_broker</c>;
/// each connection carries one request and one answer, each a single JSON line:
/// <c>{"cmd":"ping"}</c> → <c>{"ok":true}</c>;
/// <c>{"cmd":"add","width":W,"height":H,"refresh":R}</c> → <c>{"ok":true,"id":"…","device":"\\.\DISPLAYn"}</c>;
/// <c>{"cmd":"remove","id":"…"}</c> → <c>{"ok":true}</c>; any failure → <c>{"ok":false,"error":"…"}</c>.
/// </summary>
public static partial class SunshineVdd
{
    private const string PipeName = "virtualdisplay_broker";
    private static readonly TimeSpan PingTimeout = TimeSpan.FromMilliseconds(500);
    // Creating a display makes Windows re-plan the desktop, which can take seconds.
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Whether the driver's device node exists and works.</summary>
    public static bool IsDriverPresent()
    {
        try { return PnpDevices.FindDisplayDevice("SunshineVirtualDisplay") is { Problem: 0 }; }
        catch { return false; }
    }

    /// <summary>Whether the broker answers a ping within half a second; called from UI refreshes, so it stays short.</summary>
    public static bool IsBrokerReachable()
    {
        try { return IsOk(Request(new JsonObject { ["cmd"] = "ping" }, PingTimeout)); }
        catch { return false; }
    }

    /// <summary>Whether displays can be added: the driver works and its broker answers.</summary>
    public static bool IsUsable() => IsDriverPresent() && IsBrokerReachable();

    /// <summary>Adds a display; returns the broker's id for it and its GDI device name (\\.\DISPLAYn).</summary>
    public static (string Id, string DeviceName) Add(int width, int height, int refreshRate)
    {
        var answer = Command(new JsonObject { ["cmd"] = "add", ["width"] = width, ["height"] = height, ["refresh"] = refreshRate });
        string? id = Text(answer, "id"), device = Text(answer, "device");
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(device))
            throw new InvalidOperationException("The display broker's answer has no display id or device name");
        return (id, device);
    }

    /// <summary>Removes a display the broker added.</summary>
    public static void Remove(string id) => Command(new JsonObject { ["cmd"] = "remove", ["id"] = id });

    /// <summary>Sends a command; an answer without ok:true becomes an InvalidOperationException with the broker's error.</summary>
    private static JsonElement Command(JsonObject request)
    {
        var answer = Request(request, CommandTimeout);
        if (!IsOk(answer))
            throw new InvalidOperationException("The display broker refused \"" + request["cmd"] + "\": " + (Text(answer, "error") ?? "no reason given"));
        return answer;
    }

    private static JsonElement Request(JsonObject request, TimeSpan timeout)
    {
        // Pipe reads cannot time out by themselves; asynchronous I/O with a cancellation token bounds the whole exchange.
        using var cancel = new CancellationTokenSource(timeout);
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        pipe.ConnectAsync(cancel.Token).GetAwaiter().GetResult();
        var line = Encoding.UTF8.GetBytes(request.ToJsonString() + "\n");
        pipe.WriteAsync(line, cancel.Token).AsTask().GetAwaiter().GetResult();
        pipe.Flush();
        using var reader = new StreamReader(pipe, new UTF8Encoding(false));
        var answer = reader.ReadLineAsync(cancel.Token).AsTask().GetAwaiter().GetResult()
            ?? throw new IOException("The display broker closed the connection without answering");
        using var document = JsonDocument.Parse(answer);
        return document.RootElement.Clone();
    }

    private static bool IsOk(JsonElement answer) =>
        answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;

    private static string? Text(JsonElement answer, string name) =>
        answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}
