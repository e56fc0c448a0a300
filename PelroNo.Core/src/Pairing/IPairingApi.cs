using PelroNo.Core.Contract;

namespace PelroNo.Core.Pairing;

/// <summary>
/// The device's part of the pairing flow: announce yourself, then wait until the state becomes
/// <c>paired</c> or <c>expired</c>.
/// </summary>
public interface IPairingApi
{
    /// <summary>
    /// POST <c>/api/devices/pairing/</c> (no authorization, the device has no token at this point) —
    /// the response carries the code shown to the user and the <c>poll_secret</c>.
    /// </summary>
    Task<PairingResponse> StartPairingAsync(PairingRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// GET <c>/api/devices/pairing/{pairing_id}/</c> with the <c>poll_secret</c> — the state
    /// computed on the server.
    /// </summary>
    Task<PairingStatusResponse> GetPairingStatusAsync(string pairingId, string pollSecret, CancellationToken cancellationToken);
}
