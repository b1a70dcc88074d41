/*
 * Gives every pairing handler it creates the same certificate store; the parameterless constructor
 * builds a CertificateStore, whose own certificate is shared process-wide.
 */
using PelteTo.Core.Security;

namespace PelteTo.Security;

/// <summary>
/// Creates per-peer pairing handlers over the device's certificate store.
/// </summary>
public sealed class PairingService : IPairingService
{
    private readonly ICertificateStore _certificates;

    public PairingService(ICertificateStore certificates)
    {
        _certificates = certificates;
    }

    public PairingService() : this(new CertificateStore()) { }

    public IPairingHandler Create(IPairingPeer peer, IPairingCallback callback, PairState initialState) =>
        new PairingHandler(peer, callback, initialState, _certificates);
}
