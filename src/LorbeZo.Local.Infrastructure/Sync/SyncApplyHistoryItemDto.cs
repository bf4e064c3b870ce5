/*
 * Immutable record for one applied sync package, holding its identifiers, sender, package summary
 * and timestamps; the envelope id and undo time may be null.
 */
using System;

namespace LorbeZo.Local.Infrastructure.Sync;

public sealed record SyncApplyHistoryItemDto(
    string ApplyId,
    string? EnvelopeId,
    Guid PairingId,
    string SenderDeviceName,
    bool AutoApplied,
    SyncPackageSummaryDto Summary,
    DateTime AppliedAt,
    DateTime? UndoneAt);
