namespace PelteTo.Core.Security;

public interface IRelayAuthProvider
{
    /// <summary>The proof that both ends of a relay dial are paired with each other; null when the peer is not paired.</summary>
    string? ComputePairAuth(string peerDeviceId);
}
