/*
 * Maps the HTTP routes under /api/sync onto SyncCoordinatorService, which handlers get from
 * dependency injection. The routes cover sync status and settings, drop-folder scanning, the
 * pairing lifecycle, pushing packages to peers, and the inbox, outbox and apply-history workflow
 * with undo. Handlers turn selected exception types into problem responses: mostly 400, 404 when
 * rejecting an inbox item, and 403 for a refused LAN envelope. Exceptions of any other type
 * propagate. The two mobile routes first look up an active pairing in the coordinator's status,
 * then either build a downstream snapshot or wrap a field capture in a manifest and apply it at
 * once.
 */
using LorbeZo.Local.Api.Licensing;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Sync;
using LorbeZo.Local.Infrastructure;
using LorbeZo.Local.Infrastructure.Licensing;
using LorbeZo.Local.Infrastructure.Settings;
using LorbeZo.Local.Infrastructure.Sync;

namespace LorbeZo.Local.Api.Endpoints;

/// <summary>
/// Endpointy synchronizacji — wymiana danych Desk↔Desk oraz przyjmowanie pracy z terenu
/// z urządzenia mobilnego.
/// </summary>
internal static class SyncEndpoints
{
    /// <summary>
    /// Extension on WebApplication. Every route goes through the same group, so all paths share the
    /// /api/sync prefix and the Sync tag.
    /// </summary>
    public static void MapSyncEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/sync")
            .WithTags("Sync");

        // Status i ustawienia są dostępne także w trybie tylko do odczytu;
        // /scan-folder — jawna akcja sync (licencja do zapisu).
        group.MapGet("/status", (bool? refresh, SyncCoordinatorService coordinator, CancellationToken ct) =>
            coordinator.GetStatusAsync(refresh == true, ct))
            .WithName("getSyncStatus")
            .AllowWhenReadOnly();

        // Stores the drop folder and the LAN discovery flag, then returns a fresh status, so the
        // caller sees the effect in one round-trip.
        group.MapPut("/settings", async (SyncSettingsInput request, AppSettingsStore settings, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            // Only non-empty values are checked. A relative value such as "sync" is rejected, and
            // so is "   ", because it has length and is not fully qualified. Null or an empty
            // string passes and later clears the folder.
            if (request.SyncDropFolder is { Length: > 0 } proposedFolder && !Path.IsPathFullyQualified(proposedFolder))
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["syncDropFolder"] = ["Podaj pełną ścieżkę folderu wymiany (np. OneDrive / Google Drive / NAS)."]
                });
            }

            string? normalizedFolder = null;
            if (!string.IsNullOrWhiteSpace(request.SyncDropFolder))
            {
                // Trimming before GetFullPath normalises the path, so "C:\Sync\..\Drop" is stored
                // as "C:\Drop". CreateDirectory also creates missing parents and does nothing if
                // the folder already exists. Any I/O failure here is not caught.
                normalizedFolder = Path.GetFullPath(request.SyncDropFolder.Trim());
                Directory.CreateDirectory(normalizedFolder);
            }

            // Both fields are overwritten together. A blank request folder sets SyncDropFolder to
            // null, and LanDiscoveryEnabled always takes the request value.
            settings.Update(s => s with
            {
                SyncDropFolder = normalizedFolder,
                LanDiscoveryEnabled = request.LanDiscoveryEnabled,
            });

            // The scan runs only when a folder was given, and only after Update has stored it.
            if (normalizedFolder is not null)
            {
                await coordinator.ScanDropFolderAsync(ct);
            }

            // Passing false asks for status without a forced refresh; the status route asks for
            // one when its refresh query is true.
            var status = await coordinator.GetStatusAsync(false, ct);
            return Results.Ok(status);
        })
        .AllowWhenReadOnly()
        .WithName("saveSyncSettings")
        .Produces<LocalSyncStatusDto>();

        // Unlike status and settings, this route lacks AllowWhenReadOnly. It first scans the drop
        // folder, then polls WebRTC signals, one after the other, and returns status only after
        // both finish.
        group.MapPost("/scan-folder", async (SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            await coordinator.ScanDropFolderAsync(ct);
            await coordinator.PollWebRtcSignalsAsync(ct);
            return await coordinator.GetStatusAsync(false, ct);
        })
        .WithName("scanSyncDropFolder");

        // InvalidOperationException and LicenseServerException become a 400 that carries the
        // exception message. Any other exception is left to the host.
        group.MapPost("/pairings/invites", async (CreateSyncInviteInput request, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            try
            {
                var response = await coordinator.CreateInviteAsync(request.Relationship, request.OutboundScope, ct);
                return Results.Ok(response);
            }
            catch (Exception ex) when (ex is InvalidOperationException or LicenseServerException)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest);
            }
        })
        .WithName("createSyncInvite")
        .Produces<LorbeZo.Contracts.Sync.CreatePairingInviteResponse>();

        group.MapPost("/pairings/claim", async (ClaimSyncInviteInput request, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            try
            {
                var paired = await coordinator.ClaimInviteAsync(request.InviteCode, request.OutboundScope, ct);
                return Results.Ok(paired);
            }
            catch (Exception ex) when (ex is InvalidOperationException or LicenseServerException)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest);
            }
        })
        .WithName("claimSyncInvite")
        .Produces<PairedPeerLocalDto>();

        // Pairs with another activation chosen by TargetActivationId. Errors are mapped the same
        // way as in the invite and claim routes.
        group.MapPost("/pairings/same-license", async (RequestSameLicenseSyncInput request, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            try
            {
                var paired = await coordinator.RequestSameLicensePairingAsync(
                    request.TargetActivationId, request.Relationship, request.OutboundScope, ct);
                return Results.Ok(paired);
            }
            catch (Exception ex) when (ex is InvalidOperationException or LicenseServerException)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest);
            }
        })
        .WithName("requestSameLicenseSyncPairing")
        .Produces<PairedPeerLocalDto>();

        // No try/catch here, so every exception from RegisterDirectPeerAsync propagates instead of
        // becoming a 400. The endpoint returns whatever the coordinator's task yields.
        group.MapPost("/pairings/direct", (RegisterDirectSyncPeerInput request, SyncCoordinatorService coordinator, CancellationToken ct) =>
            coordinator.RegisterDirectPeerAsync(
                request.PairingId,
                request.PeerInstallationId,
                request.PeerDeviceName,
                request.PeerPlatform,
                request.Relationship,
                request.MyOutboundScope,
                request.PeerOutboundScope,
                request.PeerPublicKeys,
                request.LanEndpoint,
                ct))
        .WithName("registerDirectSyncPeer");

        // The pairing id comes from the route, constrained to a GUID. The SAS code and the
        // outbound scope come from the body.
        group.MapPost("/pairings/{pairingId:guid}/confirm", async (Guid pairingId, ConfirmSyncPairingInput request, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            try
            {
                var paired = await coordinator.ConfirmPairingAsync(pairingId, request.SasCode, request.OutboundScope, ct);
                return Results.Ok(paired);
            }
            catch (Exception ex) when (ex is InvalidOperationException or LicenseServerException)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest);
            }
        })
        .WithName("confirmSyncPairing")
        .Produces<PairedPeerLocalDto>();

        // Changes the relationship and the outbound scope of an existing pairing, with the same
        // 400 mapping.
        group.MapPut("/pairings/{pairingId:guid}/scope", async (Guid pairingId, UpdateSyncScopeInput request, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            try
            {
                var peer = await coordinator.UpdateScopeAsync(pairingId, request.Relationship, request.OutboundScope, ct);
                return Results.Ok(peer);
            }
            catch (Exception ex) when (ex is InvalidOperationException or LicenseServerException)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest);
            }
        })
        .WithName("updateSyncPairingScope")
        .Produces<PairedPeerLocalDto>();

        // No errors are mapped. If RevokePairingAsync completes, the answer is always 204.
        group.MapDelete("/pairings/{pairingId:guid}", async (Guid pairingId, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            await coordinator.RevokePairingAsync(pairingId, ct);
            return Results.NoContent();
        })
        .WithName("revokeSyncPairing");

        // The body is nullable: with no body, OverrideScope is null. Only
        // InvalidOperationException is mapped here, so a LicenseServerException would propagate.
        // The second element of the returned tuple is discarded.
        group.MapPost("/pairings/{pairingId:guid}/push", async (Guid pairingId, PushSyncPackageInput? request, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            try
            {
                var (outbox, _) = await coordinator.PushToPeerAsync(pairingId, request?.OverrideScope, ct: ct);
                return Results.Ok(outbox);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest);
            }
        })
        .WithName("pushSyncPackage")
        .Produces<SyncOutboxItemDto>();

        // Lists inbox items without error mapping and stays available in read-only mode.
        group.MapGet("/inbox", (SyncCoordinatorService coordinator, CancellationToken ct) => coordinator.ListInboxAsync(ct))
            .WithName("getSyncInbox")
            .AllowWhenReadOnly();

        // CryptographicException is mapped to 400 along with InvalidOperationException, so a
        // package that fails cryptographic handling is reported to the caller rather than thrown.
        group.MapGet("/inbox/{envelopeId}/preview", async (string envelopeId, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            try
            {
                var preview = await coordinator.PreviewInboxPackageAsync(envelopeId, ct);
                return Results.Ok(preview);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Security.Cryptography.CryptographicException)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest);
            }
        })
        .WithName("previewSyncInboxPackage")
        .AllowWhenReadOnly()
        .Produces<SyncDiffPreviewDto>();

        // The selection body is passed on, so what gets applied depends on it. Success returns the
        // resulting history entry.
        group.MapPost("/inbox/{envelopeId}/apply", async (string envelopeId, SyncApplySelectionDto selection, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            try
            {
                var entry = await coordinator.ApplyInboxPackageAsync(envelopeId, selection, ct);
                return Results.Ok(entry);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Security.Cryptography.CryptographicException)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest);
            }
        })
        .WithName("applySyncInboxPackage")
        .Produces<SyncApplyHistoryItemDto>();

        group.MapPost("/inbox/{envelopeId}/reject", async (string envelopeId, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            try
            {
                await coordinator.RejectInboxPackageAsync(envelopeId, ct);
                return Results.NoContent();
            }
            catch (InvalidOperationException ex)
            {
                // This route maps InvalidOperationException to 404, not 400 as most other routes
                // do.
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status404NotFound);
            }
        })
        .WithName("rejectSyncInboxPackage");

        group.MapGet("/outbox", (SyncCoordinatorService coordinator, CancellationToken ct) => coordinator.ListOutboxAsync(ct))
            .WithName("getSyncOutbox")
            .AllowWhenReadOnly();

        group.MapGet("/history", (SyncCoordinatorService coordinator, CancellationToken ct) => coordinator.ListApplyHistoryAsync(ct))
            .WithName("getSyncApplyHistory")
            .AllowWhenReadOnly();

        // Undoes one apply entry by its id. InvalidOperationException becomes a 400.
        group.MapPost("/history/{applyId}/undo", async (string applyId, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            try
            {
                await coordinator.UndoApplyAsync(applyId, ct);
                return Results.NoContent();
            }
            catch (InvalidOperationException ex)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest);
            }
        })
        .WithName("undoSyncApply");

        // DESK↔DESK: odbiór zaszyfrowanego pakietu po LAN.
        // Mobile↔Desk przychodzi przez submitMobileFieldCapture.
        group.MapPost("/p2p/envelope", async (SyncEnvelopeFile envelope, SyncCoordinatorService coordinator, CancellationToken ct) =>
        {
            // The envelope is tagged with the source "Lan". Cryptographic, invalid-operation and
            // argument failures all return 403, so the envelope is refused. This route also lacks
            // AllowWhenReadOnly.
            try
            {
                var item = await coordinator.ReceiveEnvelopeAsync(envelope, "Lan", ct);
                return Results.Ok(item);
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or InvalidOperationException or ArgumentException)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status403Forbidden);
            }
        })
        .WithName("receiveP2pSyncEnvelope");

        group.MapGet("/mobile/{pairingId:guid}/snapshot", async (
            Guid pairingId,
            SyncCoordinatorService coordinator,
            SyncBundleBuilder builder,
            CancellationToken ct) =>
        {
            var status = await coordinator.GetStatusAsync(false, ct);
            // A pairing matches only if both the id and Active status agree. A known but inactive
            // pairing therefore gets the same 404 as an unknown id.
            var peer = status.Peers.FirstOrDefault(p =>
                p.PairingId == pairingId && p.Status == LorbeZo.Contracts.Sync.PairingStatus.Active);
            if (peer is null)
            {
                return Results.Problem(detail: "Urządzenie mobilne nie jest aktywnie sparowane.",
                    statusCode: StatusCodes.Status404NotFound);
            }

            // The snapshot is built from this desk's device name and MyOutboundScope, the scope
            // this side allows to go out to the peer.
            var snapshot = await builder.BuildMobileSnapshotAsync(status.MyDeviceName, peer.MyOutboundScope, ct);
            return Results.Ok(snapshot);
        })
        .AllowWhenReadOnly()
        .WithName("getMobileDownstreamSnapshot")
        .Produces<LorbeZo.Local.Core.Sync.MobileDownstreamSnapshotDto>();

        group.MapPost("/mobile/{pairingId:guid}/capture", async (
            Guid pairingId,
            MobileFieldCaptureInput request,
            SyncCoordinatorService coordinator,
            SyncPlannerAndApplier applier,
            CancellationToken ct) =>
        {
            // Uses the same active-pairing check as the snapshot route before accepting anything.
            var status = await coordinator.GetStatusAsync(false, ct);
            var peer = status.Peers.FirstOrDefault(p =>
                p.PairingId == pairingId && p.Status == LorbeZo.Contracts.Sync.PairingStatus.Active);
            if (peer is null)
            {
                return Results.Problem(detail: "Urządzenie mobilne nie jest aktywnie sparowane.",
                    statusCode: StatusCodes.Status404NotFound);
            }

            // The manifest is built locally. The sender fields come from the stored peer record,
            // not the request. EnvelopeId is new on each call, and the single draft becomes the
            // whole draft list. Null Blobs becomes an empty dictionary.
            var manifest = new SyncPayloadManifest
            {
                EnvelopeId = Ids.SyncEnvelope(),
                PairingId = pairingId,
                SenderInstallationId = peer.PeerInstallationId,
                SenderDeviceName = peer.PeerDeviceName,
                SenderPlatform = peer.PeerPlatform,
                CreatedAt = DateTimeOffset.UtcNow,
                MobileFieldDrafts = [request.Draft],
                Blobs = request.Blobs ?? new Dictionary<string, string>()
            };

            // Applies straight through the applier and never goes through the inbox. The boolean
            // argument is true only for the SameUser relationship.
            var (entry, summary) = await applier.ApplyAsync(
                manifest,
                null,
                pairingId,
                peer.PeerDeviceName,
                peer.Relationship == LorbeZo.Contracts.Sync.PairingRelationship.SameUser,
                ct);

            // Builds the response from the applier's history entry plus the summary it returned
            // alongside it.
            return Results.Ok(new SyncApplyHistoryItemDto(
                entry.Id,
                entry.EnvelopeId,
                entry.PairingId,
                entry.SenderDeviceName,
                entry.AutoApplied,
                summary,
                entry.AppliedAt,
                entry.UndoneAt));
        })
        .WithName("submitMobileFieldCapture")
        .Produces<SyncApplyHistoryItemDto>();
    }
}
