using System;
using LorbeZo.Local.Infrastructure.Data;

namespace LorbeZo.Local.Infrastructure.Sync;

/// <summary>
/// One row of the user-facing <c>Synchronizacja → Wysłane</c> list.
/// </summary>
public sealed record SyncOutboxItemDto(
    string EnvelopeId,
    Guid PairingId,
    string RecipientInstallationId,
    string RecipientDeviceName,
    SyncOutboxStatus Status,
    SyncPackageSummaryDto Summary,
    DateTime CreatedAt,
    DateTime? DeliveredAt,
    string? DeliveryTransport);
