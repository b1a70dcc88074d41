using System.Globalization;
using System.Security.Cryptography;
using PelteTo.Core.Logging;
using PelteTo.Core.Protocol;
using PelteTo.Core.Security;

namespace PelteTo.Security;

/// <summary>
/// One device's pairing state, including the timestamp check, the 30-second
/// requester timeout and the 25-second responder timeout.
/// </summary>
internal sealed class PairingHandler : IPairingHandler
{
    /// <summary>
    /// Half an hour either way between the request's Unix timestamp and this device's clock.
    /// </summary>
    private const int AllowedTimestampDifferenceSeconds = 1800;

    private readonly IPairingPeer _peer;
    private readonly IPairingCallback _callback;
    private readonly ICertificateStore _certificates;
    private readonly object _timerLock = new();
    private Timer? _timer;
    private long _pairingTimestamp;

    public PairingHandler(IPairingPeer peer, IPairingCallback callback, PairState initialState,
                          ICertificateStore certificates)
    {
        _peer = peer;
        _callback = callback;
        _certificates = certificates;
        State = initialState;
    }

    public PairState State { get; private set; }

    /// <summary>
    /// Restarts the single shared timer. It is stopped by every incoming packet,
    /// so it only ever fires when the other device goes silent.
    /// </summary>
    private void StartTimer(int seconds, Action onTimeout)
    {
        // The timeout runs under the lock, and only while its timer is still the current one, so
        // a packet or restart that cancels it either comes first or finds the timed-out state.
        CancelTimer();
        lock (_timerLock)
        {
            Timer? timer = null;
            timer = new Timer(_ => { lock (_timerLock) { if (_timer == timer) onTimeout(); } }, null,
                TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
            _timer = timer;
        }
    }

    private void CancelTimer()
    {
        lock (_timerLock)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    public void PacketReceived(NetworkPacket packet)
    {
        // Any packet from the peer stops the pending timeout before the state is looked at.
        CancelTimer();
        if (packet.GetBoolean("pair", false))
        {
            switch (State)
            {
                case PairState.Requested:
                    PairingDone();
                    return;
                case PairState.RequestedByPeer:
                    Log.W("PairingHandler", "Ignoring second pairing request before the first timed out");
                    // The duplicate request is dropped but the 25-second wait restarts, since
                    // cancelling above cleared it.
                    StartTimer(25, () =>
                    {
                        State = PairState.NotPaired;
                        _callback.PairingFailed("Pairing timed out");
                    });
                    return;
                default:
                    // A fresh request from a paired device first drops the old pairing, then is
                    // treated as new.
                    if (State == PairState.Paired)
                    {
                        Log.W("PairingHandler", "Pair request from an already-trusted device; re-pairing");
                        State = PairState.NotPaired;
                        _callback.Unpaired();
                    }
                    if (_peer.ProtocolVersion >= 8)
                    {
                        _pairingTimestamp = packet.GetLong("timestamp", -1);
                        // Protocol 8 and later requires a timestamp; without one the request is
                        // rejected and reported as unpaired rather than failed.
                        if (_pairingTimestamp == -1)
                        {
                            State = PairState.NotPaired;
                            _callback.Unpaired();
                            return;
                        }
                        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        if (Math.Abs(_pairingTimestamp - now) > AllowedTimestampDifferenceSeconds)
                        {
                            State = PairState.NotPaired;
                            _callback.PairingFailed("The clocks of the two devices don't match");
                            return;
                        }
                    }
                    State = PairState.RequestedByPeer;
                    StartTimer(25, () =>
                    {
                        State = PairState.NotPaired;
                        _callback.PairingFailed("Pairing timed out");
                    });
                    _callback.IncomingPairRequest();
                    return;
            }
        }
        // An unpair that reaches a device we don't think of as paired is not an error.
        switch (State)
        {
            case PairState.Requested:
            case PairState.RequestedByPeer:
                State = PairState.NotPaired;
                _callback.PairingFailed("Cancelled by the other device");
                break;
            case PairState.Paired:
                State = PairState.NotPaired;
                _callback.Unpaired();
                break;
        }
    }

    /// <summary>
    /// The short comparison string shown to the user: an order-independent hash
    /// of both devices' public keys, with the request's timestamp mixed in from
    /// protocol 8 on, where it is only available while a request is pending.
    /// The other certificate is the peer's own.
    /// </summary>
    public string? VerificationKey()
    {
        var peerCertificate = _peer.Certificate;
        if (peerCertificate == null) return null;
        var ownCertificate = _certificates.OwnCertificate;
        if (_peer.ProtocolVersion >= 8)
        {
            // From protocol 8 the timestamp only means something during a pending request, so no
            // key is shown otherwise.
            if (State != PairState.Requested && State != PairState.RequestedByPeer) return null;
            return GetVerificationKey(ownCertificate, peerCertificate, _pairingTimestamp);
        }
        return GetVerificationKeyV7(ownCertificate, peerCertificate);
    }

    /// <summary>Sends a pairing request to the peer.</summary>
    public void RequestPairing()
    {
        CancelTimer();
        if (State == PairState.Paired)
        {
            _callback.PairingFailed("Already paired");
            return;
        }
        // Requesting while the peer's request is pending accepts it instead of sending a crossing
        // request.
        if (State == PairState.RequestedByPeer)
        {
            AcceptPairing();
            return;
        }
        if (!_peer.IsReachable)
        {
            _callback.PairingFailed("Device not reachable");
            return;
        }
        // State and timer are set before sending so a reply arriving at once finds Requested.
        State = PairState.Requested;
        StartTimer(30, () =>
        {
            State = PairState.NotPaired;
            _callback.PairingFailed("Pairing timed out");
        });
        var request = new NetworkPacket("kdeconnect.pair");
        request.Set("pair", true);
        // Always sent, even to protocol 7 peers; the same value is mixed into this device's
        // verification key.
        _pairingTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        request.Set("timestamp", _pairingTimestamp);
        if (!_peer.SendPacket(request))
        {
            CancelTimer();
            State = PairState.NotPaired;
            _callback.PairingFailed("Could not send the pairing request");
        }
    }

    /// <summary>Accepts an incoming pairing request.</summary>
    public void AcceptPairing()
    {
        CancelTimer();
        var accept = new NetworkPacket("kdeconnect.pair");
        accept.Set("pair", true);
        if (_peer.SendPacket(accept))
            PairingDone();
        else
        {
            State = PairState.NotPaired;
            _callback.PairingFailed("Device not reachable");
        }
    }

    public void CancelPairing()
    {
        CancelTimer();
        State = PairState.NotPaired;
        var cancel = new NetworkPacket("kdeconnect.pair");
        cancel.Set("pair", false);
        // The cancel is sent without checking the result; the local state is NotPaired either way.
        _peer.SendPacket(cancel);
        _callback.PairingFailed("Cancelled");
    }

    private void PairingDone()
    {
        // Paired is set before the callback so that callback sees the final state; a throwing
        // callback rolls it back, and the peer, which believes the pairing done, is told.
        State = PairState.Paired;
        try
        {
            _callback.PairingSuccessful();
        }
        catch (Exception e)
        {
            State = PairState.NotPaired;
            Log.E("PairingHandler", "Storing the pairing failed: " + e.Message);
            var unpair = new NetworkPacket("kdeconnect.pair");
            unpair.Set("pair", false);
            _peer.SendPacket(unpair);
            _callback.PairingFailed("Storing the pairing failed");
        }
    }

    public void Unpair()
    {
        State = PairState.NotPaired;
        // Unpairing is local first; the peer is only told when reachable.
        if (_peer.IsReachable)
        {
            var unpair = new NetworkPacket("kdeconnect.pair");
            unpair.Set("pair", false);
            _peer.SendPacket(unpair);
        }
        _callback.Unpaired();
    }

    /// <summary>
    /// The pairing key: the two public keys are sorted, the decimal timestamp is
    /// appended, and the key is the first four bytes of the SHA-256 of that whole
    /// blob rendered as hex.
    /// </summary>
    internal static string GetVerificationKey(
        System.Security.Cryptography.X509Certificates.X509Certificate2 a,
        System.Security.Cryptography.X509Certificates.X509Certificate2 b,
        long timestamp)
    {
        byte[] keyA = a.PublicKey.ExportSubjectPublicKeyInfo();
        byte[] keyB = b.PublicKey.ExportSubjectPublicKeyInfo();
        // Sorting makes the result the same on both devices whichever certificate each passes as
        // a.
        byte[] ordered = SortedConcat(keyA, keyB);
        byte[] stamp = System.Text.Encoding.UTF8.GetBytes(
            timestamp.ToString(CultureInfo.InvariantCulture));
        var blob = new byte[ordered.Length + stamp.Length];
        int offset = 0;
        ordered.AsSpan().CopyTo(blob.AsSpan(offset, ordered.Length)); offset += ordered.Length;
        // Key bytes then the decimal timestamp in ASCII digits, e.g. 1700000000 adds ten bytes.
        stamp.AsSpan().CopyTo(blob.AsSpan(offset, stamp.Length)); offset += stamp.Length;
        return HumanReadableHash(blob);
    }

    /// <summary>
    /// Protocol 7's version, used when the other device is that old: the two
    /// public keys, sorted, with no timestamp.
    /// </summary>
    internal static string GetVerificationKeyV7(
        System.Security.Cryptography.X509Certificates.X509Certificate2 a,
        System.Security.Cryptography.X509Certificates.X509Certificate2 b)
    {
        byte[] keyA = a.PublicKey.ExportSubjectPublicKeyInfo();
        byte[] keyB = b.PublicKey.ExportSubjectPublicKeyInfo();
        return HumanReadableHash(SortedConcat(keyA, keyB));
    }

    private static byte[] SortedConcat(byte[] a, byte[] b)
    {
        // The lexicographically greater key goes first; equal keys keep a first.
        bool aFirst = a.AsSpan().SequenceCompareTo(b) >= 0;
        byte[] first = aFirst ? a : b;
        byte[] second = aFirst ? b : a;
        var result = new byte[first.Length + second.Length];
        first.AsSpan().CopyTo(result.AsSpan(0, first.Length));
        second.AsSpan().CopyTo(result.AsSpan(first.Length, second.Length));
        return result;
    }

    private static string HumanReadableHash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes).AsSpan(0, 4));
}
