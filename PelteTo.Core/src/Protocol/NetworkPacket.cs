using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelteTo.Core.Protocol;

/// <summary>
/// A JSON line plus an optional binary payload, in kdeconnect wire terms.
///
/// Serialized form is one line: <c>
/// {"id":..,"type":..,"body":{..},"payloadSize":N,"payloadTransferInfo":{..}}\n
/// </c>
/// The body stays a <see cref="JsonObject"/> rather than a typed class:
/// plugin packets have no fixed schema, and that makes round-tripping
/// fields PelteTo does not know about free.
/// </summary>
public sealed class NetworkPacket
{
    public const string PacketTypeIdentity = "kdeconnect.identity";
    public const string PacketTypePair     = "kdeconnect.pair";
    public const string TypeBattery = "kdeconnect.battery", TypeClipboard = "kdeconnect.clipboard", TypeClipboardConnect = "kdeconnect.clipboard.connect", TypeFindMyPhone = "kdeconnect.findmyphone.request", TypeNotification = "kdeconnect.notification", TypePing = "kdeconnect.ping", TypeShareRequest = "kdeconnect.share.request";

    // Relaxed escaping keeps non-ASCII text and characters such as '+' or '<'
    // as they are on the wire instead of \uXXXX escapes.
    internal static readonly JsonSerializerOptions WireJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string       Type { get; }
    public Payload?     Payload { get; set; }
    public JsonObject   PayloadTransferInfo { get; set; }

    readonly JsonObject _body;
    volatile bool       _canceled;

    public bool IsCanceled => _canceled;

    public void Cancel() => _canceled = true;

    public Action<long>? OnPayloadProgress { get; set; }

    public NetworkPacket(string type)
        : this(type, new JsonObject(), null, new JsonObject())
    {
    }

    NetworkPacket(string type, JsonObject body, Payload? payload, JsonObject payloadTransferInfo)
    {
        Type     = type;
        _body    = body;
        Payload  = payload;
        PayloadTransferInfo = payloadTransferInfo;
    }

    // -- Body accessors -----------------------------------------------------

    public string GetString(string key, string defaultValue = "")
    {
        // Non-string scalars come back as their JSON text, so a number 5 reads as "5" and true as
        // "true".
        return _body[key] is not JsonValue v
            ? defaultValue
            : v.TryGetValue<string>(out var s)
                ? s
                : v.ToJsonString(WireJson).Trim('"');
    }

    /// <summary>
    /// Falls back to <paramref name="defaultValue"/> when the value does not
    /// fit in an int, so out-of-range values never wrap around.
    /// </summary>
    public int GetInt(string key, int defaultValue = -1)
    {
        var l = GetLong(key, defaultValue);
        // GetInt reuses GetLong, so a value of 3000000000 yields the default instead of wrapping
        // negative.
        return l is < int.MinValue or > int.MaxValue ? defaultValue : (int)l;
    }

    public long GetLong(string key, long defaultValue = -1)
    {
        if (_body[key] is not JsonValue v) return defaultValue;
        if (v.TryGetValue<long>(out var l)) return l;
        // Fractional numbers are truncated toward zero, so 2.9 reads as 2.
        if (v.TryGetValue<double>(out var d)) return (long)d;
        // Numbers sent as strings are accepted too.
        if (v.TryGetValue<string>(out var s))
        {
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (long)d;
        }
        return defaultValue;
    }

    public bool GetBoolean(string key, bool defaultValue = false)
    {
        if (_body[key] is not JsonValue v) return defaultValue;
        if (v.TryGetValue<bool>(out var b)) return b;
        if (v.TryGetValue<string>(out var s))
        {
            if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return false;
        }
        return defaultValue;
    }

    public double GetDouble(string key, double defaultValue = double.NaN)
    {
        if (_body[key] is not JsonValue v) return defaultValue;
        if (v.TryGetValue<double>(out var d)) return d;
        if (v.TryGetValue<string>(out var s) &&
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            return d;
        return defaultValue;
    }

    public JsonObject? GetObject(string key) => _body[key] as JsonObject;
    public JsonArray? GetArray(string key) => _body[key] as JsonArray;

    public bool Has(string key) => _body.ContainsKey(key);

    /// Reads an array of strings; null when the key is missing or not an array, non-string items are skipped.
    public IReadOnlySet<string>? GetStringSet(string key)
    {
        if (_body[key] is not JsonArray array) return null;
        HashSet<string> strings = new();
        foreach (var node in array)
        {
            if (node is JsonValue v && v.TryGetValue<string>(out var s))
                strings.Add(s);
        }
        return strings;
    }

    // -- Body mutators ------------------------------------------------------

    public void Set(string key, string value) { if (value != null) _body[key] = value; }
    public void Set(string key, int value) => _body[key] = value;
    public void Set(string key, long value) => _body[key] = value;
    public void Set(string key, bool value) => _body[key] = value;
    public void Set(string key, double value) => _body[key] = value;
    public void Set(string key, IEnumerable<string> value) =>
        _body[key] = new JsonArray(value.Select(v => (JsonNode)v).ToArray());
    public void Set(string key, JsonObject value) => _body[key] = value;

    // -- Payload ------------------------------------------------------------
    public long PayloadSize => Payload?.PayloadSize ?? 0L;

    /// <summary>
    /// A payload announced with size zero counts as no payload, so its size and transfer info are
    /// not serialized.
    /// </summary>
    public bool HasPayload() => PayloadSize != 0;

    public bool HasPayloadTransferInfo() => PayloadTransferInfo.Count > 0;

    // -- Wire ---------------------------------------------------------------

    public string Serialize()
    {
        // The id is the current Unix time in milliseconds, so each Serialize call stamps a new id.
        var root = new JsonObject
        {
            ["id"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["type"] = Type,
            ["body"] = _body.DeepClone(),
        };
        if (HasPayload())
        {
            root["payloadSize"] = Payload!.PayloadSize;
            root["payloadTransferInfo"] = PayloadTransferInfo.DeepClone();
        }
        // The trailing newline is the frame delimiter that ReadSingleLine expects.
        return root.ToJsonString(WireJson) + "\n";
    }

    public byte[] SerializeToUtf8() => Encoding.UTF8.GetBytes(Serialize());

    /// <summary>Parses one JSON line; null for a line that is not a packet.</summary>
    public static NetworkPacket? TryUnserialize(string line)
    {
        try
        {
            if (JsonNode.Parse(line) is not JsonObject root)
                return null;
            if (root["type"] is not JsonValue typeNode ||
                !typeNode.TryGetValue<string>(out var type))
                return null;
            if (root["body"] is not JsonObject body)
                return null;

            // Detach the nodes from the parsed root so they can be placed
            // into another tree later.
            body.Parent?.AsObject().Remove("body");
            Payload? payload = null;
            var transferInfo = new JsonObject();
            // A payloadSize without a transfer-info object makes the whole line invalid.
            if (root.ContainsKey("payloadSize"))
            {
                if (root["payloadTransferInfo"] is not JsonObject info)
                    return null;
                info.Parent?.AsObject().Remove("payloadTransferInfo");
                transferInfo = info;
                // A size that is missing or not an integer becomes zero, which HasPayload then
                // reports as no payload.
                payload = new Payload(root["payloadSize"] is JsonValue sizeNode
                    && sizeNode.TryGetValue<long>(out var s) ? s : 0L);
            }
            return new NetworkPacket(type, body, payload, transferInfo);
        }
        catch
        {
            // Any parse error yields null rather than throwing, so a malformed line can be
            // skipped.
            return null;
        }
    }
}
