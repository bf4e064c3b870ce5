using System;
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Infrastructure.Data;

namespace LorbeZo.Local.Infrastructure.Sync;

/// <summary>
/// One row of the user-facing <c>Synchronizacja → Odebrane</c> list.
/// </summary>
public sealed record SyncInboxItemDto(
    string EnvelopeId,
    Guid PairingId,
    string SenderInstallationId,
    string SenderDeviceName,
    DevicePlatform SenderPlatform,
    SyncPackageStatus Status,
    string? Transport,
    SyncPackageSummaryDto Summary,
    DateTime ReceivedAt,
    DateTime? AppliedAt,
    string? ApplyId);
