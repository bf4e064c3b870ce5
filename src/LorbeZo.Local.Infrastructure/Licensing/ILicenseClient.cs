/*
 * Defines the client the local app uses to reach the license server. Only activation, renewal and
 * release must be implemented. Every other member has a default body, so a client without a
 * pairing server still works. Read-style and fire-and-forget members return empty results or
 * complete at once. Members that must return one pairing throw a LicenseServerException with code
 * "network" and reachedServer false, so callers handle it like a failed connection.
 */
using LorbeZo.Contracts.Licensing;
using LorbeZo.Contracts.Sync;

namespace LorbeZo.Local.Infrastructure.Licensing;

public interface ILicenseClient
{
    Task<ActivationResponse> ActivateAsync(ActivationRequest request, CancellationToken ct);
    Task<RenewalResponse> RenewAsync(RenewalRequest request, CancellationToken ct);
    Task ReleaseAsync(ReleaseRequest request, CancellationToken ct);

    /// <summary>Publikuje publiczne klucze urządzenia na serwerze. Domyślnie nic nie robi.</summary>
    Task PublishDeviceKeysAsync(PublishDeviceKeysRequest request, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Default overview holds two empty lists rather than null, so callers can enumerate it without
    /// checks.
    /// </summary>
    Task<PairingsOverviewResponse> GetPairingsOverviewAsync(GetPairingsServerRequest request, CancellationToken ct)
        => Task.FromResult(new PairingsOverviewResponse(Array.Empty<PairedPeerServerDto>(), Array.Empty<SameLicenseDeviceDto>()));
    /// <summary>
    /// Throws instead of returning a fake pairing, because there is no pairing record that could be
    /// returned honestly.
    /// </summary>
    Task<PairedPeerServerDto> RequestSameLicensePairingAsync(RequestSameLicensePairingRequest request, CancellationToken ct)
        => throw new LicenseServerException("network", "Serwer parowania nie jest skonfigurowany.", false);
    Task<CreatePairingInviteResponse> CreatePairingInviteAsync(CreatePairingInviteRequest request, CancellationToken ct)
        => throw new LicenseServerException("network", "Serwer parowania nie jest skonfigurowany.", false);
    Task<PairedPeerServerDto> ClaimPairingInviteAsync(ClaimPairingInviteRequest request, CancellationToken ct)
        => throw new LicenseServerException("network", "Serwer parowania nie jest skonfigurowany.", false);
    Task<PairedPeerServerDto> ConfirmPairingAsync(Guid pairingId, ConfirmPairingServerRequest request, CancellationToken ct)
        => throw new LicenseServerException("network", "Serwer parowania nie jest skonfigurowany.", false);
    Task<PairedPeerServerDto> UpdatePairingScopeAsync(Guid pairingId, UpdatePairingScopeServerRequest request, CancellationToken ct)
        => throw new LicenseServerException("network", "Serwer parowania nie jest skonfigurowany.", false);
    /// <summary>
    /// Revocation and signal sending succeed silently by default, so local cleanup is not blocked
    /// by a missing server.
    /// </summary>
    Task RevokePairingAsync(Guid pairingId, RevokePairingServerRequest request, CancellationToken ct)
        => Task.CompletedTask;
    Task SendPeerSignalAsync(SendSignalServerRequest request, CancellationToken ct)
        => Task.CompletedTask;
    /// <summary>
    /// Polling by default yields an empty list, which a polling loop treats as "no signals yet".
    /// </summary>
    Task<IReadOnlyList<PeerSignalDto>> PollPeerSignalsAsync(PollSignalsServerRequest request, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<PeerSignalDto>>(Array.Empty<PeerSignalDto>());
}
