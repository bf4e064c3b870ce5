namespace LorbeZo.Contracts.Sync;

/// <summary>
/// Overview returned to a device: the caller's pairing partners plus the
/// other devices under the same license.
/// </summary>
public sealed record PairingsOverviewResponse(
    IReadOnlyList<PairedPeerServerDto> Pairings,
    IReadOnlyList<SameLicenseDeviceDto> SameLicenseDevices);
