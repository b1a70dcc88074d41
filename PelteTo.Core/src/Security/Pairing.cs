using System.Security.Cryptography.X509Certificates;
using PelteTo.Core.Protocol;

namespace PelteTo.Core.Security;

public enum PairState
{
    NotPaired,
    Requested,
    RequestedByPeer,
    Paired,
}

/// <summary>The device side of pairing: what a pairing handler needs to know about the peer and how it reaches it.</summary>
public interface IPairingPeer
{
    int ProtocolVersion { get; }
    X509Certificate2? Certificate { get; }
    bool IsReachable { get; }
    bool SendPacket(NetworkPacket packet);
}

/// <summary>Outcomes a pairing handler reports back to its device.</summary>
public interface IPairingCallback
{
    void IncomingPairRequest();
    void PairingFailed(string error);
    void PairingSuccessful();
    void Unpaired();
}

/// <summary>One device's pairing state machine, driven by kdeconnect.pair packets and the user's choices.</summary>
public interface IPairingHandler
{
    PairState State { get; }
    void PacketReceived(NetworkPacket packet);
    void RequestPairing();
    void AcceptPairing();
    void CancelPairing();
    void Unpair();
    string? VerificationKey();
}

public interface IPairingService
{
    IPairingHandler Create(IPairingPeer peer, IPairingCallback callback, PairState initialState);
}
