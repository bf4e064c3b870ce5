/*
 * Coordinates pairing and end-to-end encrypted package exchange for this desktop, backed by local
 * tables of paired peers, inbox, outbox and apply history. Most pairing calls try the license
 * server when an activation and a decryptable credential exist, then mirror the result into local
 * PairedPeers rows or fall back to purely local rows. Pushes encrypt a manifest for the peer, keep
 * a copy in the outbox folder, and try LAN, then server signals, then a drop folder. Undelivered
 * items stay Queued until ScanDropFolderAsync flushes them. ReceiveEnvelopeAsync checks the sender
 * against active pairings, stores the envelope, and either holds it for review or applies it at
 * once for Trusted peers.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Core.Sync;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Licensing;
using LorbeZo.Local.Infrastructure.Settings;
using LorbeZo.Local.Infrastructure.Storage;

namespace LorbeZo.Local.Infrastructure.Sync;

/// <summary>
/// Orchestrator wybranych scenariuszy synchronizacji lokalnej (Desktop):
/// parowanie (kod 6 cyfr / wspólna licencja / SAS), zatwierdzanie przychodzących paczek E2EE,
/// transfer paczek oraz lokalny dziennik cofania zastosowanych zmian.
/// </summary>
public sealed class SyncCoordinatorService
{
    /// <summary>
    /// Shared serializer settings for every envelope file, scope, summary and invite token in this
    /// class. The Web defaults give camelCase names and case-insensitive reading. Enums are written
    /// as camelCase strings, and integers are still accepted on read. Changing these settings
    /// changes the on-disk files and the invite code format, so packages and codes made with the
    /// old settings may stop parsing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    private readonly IDbContextFactory<LorbeZoDbContext> _dbFactory;
    private readonly DataPaths _paths;
    private readonly LicenseStore _licenseStore;
    private readonly ISecretProtector _secretProtector;
    private readonly AppSettingsStore _settingsStore;
    private readonly DeviceCryptoService _crypto;
    private readonly SyncBundleBuilder _bundleBuilder;
    private readonly SyncPlannerAndApplier _plannerAndApplier;
    private readonly TimeProvider _clock;
    private readonly ILogger<SyncCoordinatorService> _logger;
    /// <summary>
    /// Optional. When it is null, every server branch below is skipped. Short server codes and
    /// same-license pairing then throw, status uses only local rows, and PollWebRtcSignalsAsync
    /// returns 0.
    /// </summary>
    private readonly ILicenseClient? _licenseClient;

    /// <summary>Port nasłuchu LAN P2P.</summary>
    public int? LanListenPort { get; set; }

    /// <summary>
    /// One static client shared by all instances, used only for the direct LAN tier. The 10-second
    /// timeout bounds how long an unreachable LAN endpoint can delay the fallback to the relay and
    /// drop-folder tiers.
    /// </summary>
    private static readonly HttpClient LanHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    public SyncCoordinatorService(
        IDbContextFactory<LorbeZoDbContext> dbFactory,
        DataPaths paths,
        LicenseStore licenseStore,
        ISecretProtector secretProtector,
        AppSettingsStore settingsStore,
        DeviceCryptoService crypto,
        SyncBundleBuilder bundleBuilder,
        SyncPlannerAndApplier plannerAndApplier,
        TimeProvider clock,
        ILogger<SyncCoordinatorService> logger,
        ILicenseClient? licenseClient = null)
    {
        _dbFactory = dbFactory;
        _paths = paths;
        _licenseStore = licenseStore;
        _secretProtector = secretProtector;
        _settingsStore = settingsStore;
        _crypto = crypto;
        _bundleBuilder = bundleBuilder;
        _plannerAndApplier = plannerAndApplier;
        _clock = clock;
        _logger = logger;
        _licenseClient = licenseClient;
    }

    /// <summary>Trwały identyfikator instalacji.</summary>
    public string MyInstallationId => _licenseStore.Load().InstallationId;

    /// <summary>
    /// Read from the machine name on each access and never stored by this class. It is embedded in
    /// invites, manifests and envelopes, so a renamed machine shows up under its new name in later
    /// packages.
    /// </summary>
    public string MyDeviceName => Environment.MachineName;

    // -------------------------------------------------------------- status

    public async Task<LocalSyncStatusDto> GetStatusAsync(bool refreshFromServer, CancellationToken ct)
    {
        // The license is loaded from the store on each call, so activation or credential changes
        // take effect without restarting.
        var license = _licenseStore.Load();
        var myKeys = _crypto.GetPublicKeys();

        var sameLicense = new List<SameLicenseDeviceDto>();

        // The server refresh runs only when the caller asks for it and a client, an activation, a
        // stored credential and a successful Unprotect are all present. The `is { } credential`
        // pattern binds only a non-null result.
        if (refreshFromServer
            && _licenseClient is not null
            && license.ActivationId is not null
            && license.ProtectedCredential is not null
            && _secretProtector.Unprotect(license.ProtectedCredential) is { } credential)
        {
            try
            {
                // This device's current public keys are published before the overview is fetched.
                // The server's pairing list is then written into PairedPeers, so the local query
                // below already sees it.
                await _licenseClient.PublishDeviceKeysAsync(
                    new PublishDeviceKeysRequest(license.ActivationId, credential, license.InstallationId, DevicePlatform.Desktop, myKeys),
                    ct).ConfigureAwait(false);

                var overview = await _licenseClient.GetPairingsOverviewAsync(
                    new GetPairingsServerRequest(license.ActivationId, credential, license.InstallationId), ct).ConfigureAwait(false);

                sameLicense = overview.SameLicenseDevices.ToList();
                await SyncLocalPeersFromServerAsync(overview.Pairings, ct).ConfigureAwait(false);
            }
            catch (LicenseServerException ex)
            {
                // Only LicenseServerException is absorbed here. The status then falls back to
                // cached local rows and an empty same-license list. Any other exception from the
                // client propagates to the caller.
                _logger.LogDebug("Offline pairing status fallback: {Message}", ex.Message);
            }
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Revoked rows stay in the table but are hidden here. The newest pairing comes first.
        var peers = await db.PairedPeers
            .AsNoTracking()
            .Where(p => p.Status != PairingStatus.Revoked)
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync(ct).ConfigureAwait(false);

        // These are counts of items still awaiting the user and of envelopes that no transport has
        // delivered yet.
        var pendingInbox = await db.SyncInbox.CountAsync(x => x.Status == SyncPackageStatus.PendingReview, ct).ConfigureAwait(false);
        var outboxQueued = await db.SyncOutbox.CountAsync(x => x.Status == SyncOutboxStatus.Queued, ct).ConfigureAwait(false);
        var settings = _settingsStore.Load();

        return new LocalSyncStatusDto(
            license.InstallationId,
            MyDeviceName,
            myKeys,
            settings.SyncDropFolder,
            settings.LanDiscoveryEnabled,
            LanListenPort,
            pendingInbox,
            outboxQueued,
            peers.Select(ToLocalPeerDto).ToList(),
            sameLicense);
    }

    // -------------------------------------------------------------- pairing: invites

    /// <summary>Tworzy zaproszenie do parowania (kod SYNC). Tryb zdalny: rejestracja na licencji; lokalny: token offline.</summary>
    public async Task<CreatePairingInviteResponse> CreateInviteAsync(
        PairingRelationship relationship,
        SyncScopePolicyDto? outboundScope,
        CancellationToken ct)
    {
        var license = _licenseStore.Load();
        var myKeys = _crypto.GetPublicKeys();

        // The server path is preferred whenever a usable credential exists. A server-side invite
        // replaces the offline token entirely.
        if (_licenseClient is not null && license.ActivationId is not null && license.ProtectedCredential is not null
            && _secretProtector.Unprotect(license.ProtectedCredential) is { } credential)
        {
            try
            {
                // On success the server response is returned as is, and no local PairedPeers row
                // is created for the invite at this point.
                return await _licenseClient.CreatePairingInviteAsync(
                    new CreatePairingInviteRequest(license.ActivationId, credential, license.InstallationId, relationship, outboundScope, myKeys), ct)
                    .ConfigureAwait(false);
            }
            catch (LicenseServerException ex) when (!ex.ReachedServer)
            {
                _logger.LogInformation("Creating offline/local pairing invite token because server is unreachable.");
            }
        }

        var inviteId = Guid.NewGuid();
        var now = _clock.GetUtcNow();
        // Offline tokens are valid for 30 minutes from the injected clock. ClaimInviteAsync
        // rejects them once ExpiresAt is at or before its own current time.
        var expiresAt = now.AddMinutes(30);

        var offline = new OfflineInviteToken(
            inviteId,
            license.InstallationId,
            MyDeviceName,
            DevicePlatform.Desktop,
            relationship,
            outboundScope,
            myKeys,
            expiresAt);

        // The token JSON is embedded in the code itself, so the claiming device needs no server to
        // read the initiator's keys, scope and relationship.
        var tokenJson = JsonSerializer.Serialize(offline, Json);
        // Encodes as base64url without padding. UTF-8 bytes go to Base64, trailing '=' is trimmed,
        // '+' becomes '-' and '/' becomes '_'. Example: 5 bytes of JSON give 8 Base64 characters,
        // including one '='. Trimming leaves 7 characters, which ClaimInviteAsync pads back
        // because 7 mod 4 is 3.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(tokenJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var inviteCode = $"OFT-LOCAL-{encoded}";

        // The link carries the code, this device's key fingerprint and the relationship, each
        // URL-escaped. The relationship appears as its enum member name.
        return new CreatePairingInviteResponse(inviteId, inviteCode, $"ofertify://pair?code={Uri.EscapeDataString(inviteCode)}&fp={Uri.EscapeDataString(myKeys.Fingerprint)}&rel={relationship}", expiresAt);
    }

    /// <summary>Przyjmuje kod zaproszenia i tworzy wpis parowania na urządzeniu odbierającym.</summary>
    public async Task<PairedPeerLocalDto> ClaimInviteAsync(string inviteCode, SyncScopePolicyDto myOutboundScope, CancellationToken ct)
    {
        // Surrounding whitespace from copy and paste is removed before any prefix check or server
        // call.
        var trimmed = inviteCode.Trim();
        var myKeys = _crypto.GetPublicKeys();
        var license = _licenseStore.Load();

        // The local prefix is matched case-insensitively. Anything else is treated as a short
        // server code.
        if (trimmed.StartsWith("OFT-LOCAL-", StringComparison.OrdinalIgnoreCase))
        {
            // Reverses the encoding in CreateInviteAsync: '-' back to '+' and '_' back to '/'.
            var b64 = trimmed["OFT-LOCAL-".Length..].Replace('-', '+').Replace('_', '/');
            // Restores padding from the length mod 4: a remainder of 2 adds "==", a remainder of 3
            // adds "=". A remainder of 1 cannot come from valid Base64, so
            // Convert.FromBase64String throws FormatException and the invalid-code message below
            // is raised.
            var pad = b64.Length % 4;
            if (pad == 2) b64 += "==";
            else if (pad == 3) b64 += "=";

            OfflineInviteToken? offline;
            // Both malformed Base64 and malformed JSON are turned into the same
            // InvalidOperationException. Other exception types are not caught.
            try
            {
                offline = JsonSerializer.Deserialize<OfflineInviteToken>(Encoding.UTF8.GetString(Convert.FromBase64String(b64)), Json);
            }
            catch (Exception ex) when (ex is FormatException or JsonException)
            {
                throw new InvalidOperationException("Kod zaproszenia lokalnego jest nieprawidłowy.");
            }

            // A token that deserializes to null is reported with the same expired message as a
            // genuinely expired one.
            if (offline is null || offline.ExpiresAt <= _clock.GetUtcNow())
                throw new InvalidOperationException("Kod zaproszenia wygasł.");

            // Compares installation ids ordinally, so the device that created the invite cannot
            // claim it itself.
            if (string.Equals(offline.InitiatorInstallationId, license.InstallationId, StringComparison.Ordinal))
                throw new InvalidOperationException("Nie można sparować urządzenia samego ze sobą.");

            // The offline token holds no activation id, so the initiator's installation id fills
            // both peer id fields. The row starts as PendingPeer, with the peer side already
            // confirmed and this side not. The SAS is derived from both key sets, and
            // ConfirmPairingAsync compares it against what the user types.
            var localPairing = new PairedPeerEntry
            {
                PairingId = offline.InviteId,
                PeerActivationId = offline.InitiatorInstallationId,
                PeerInstallationId = offline.InitiatorInstallationId,
                PeerDeviceName = offline.InitiatorDeviceName,
                PeerPlatform = offline.InitiatorPlatform,
                Relationship = offline.Relationship,
                Status = PairingStatus.PendingPeer,
                InitiatedByMe = false,
                ConfirmedByMe = false,
                ConfirmedByPeer = true,
                MyOutboundScopeJson = JsonSerializer.Serialize(myOutboundScope, Json),
                PeerOutboundScopeJson = JsonSerializer.Serialize(offline.OutboundScope, Json),
                PeerSigningPublicKeyPem = offline.PublicKeys.SigningPublicKeyPem,
                PeerKeyAgreementPublicKeyPem = offline.PublicKeys.KeyAgreementPublicKeyPem,
                PeerFingerprint = offline.PublicKeys.Fingerprint,
                SasCode = SasComputation.ComputeSas(myKeys, offline.PublicKeys),
                CreatedAt = _clock.GetUtcNow().UtcDateTime
            };

            // The invite id becomes the PairingId, so claiming the same code twice updates one row
            // instead of adding a second.
            return await UpsertLocalPeerAsync(localPairing, ct).ConfigureAwait(false);
        }

        // Short codes can only be resolved by the server.
        if (_licenseClient is not null && license.ActivationId is not null && license.ProtectedCredential is not null
            && _secretProtector.Unprotect(license.ProtectedCredential) is { } credential)
        {
            // Errors from this call are not caught here, so the caller sees the server's failure
            // directly.
            var server = await _licenseClient.ClaimPairingInviteAsync(
                new ClaimPairingInviteRequest(license.ActivationId, credential, license.InstallationId, trimmed, myOutboundScope, myKeys), ct)
                .ConfigureAwait(false);

            return await UpsertFromServerDtoAsync(server, ct).ConfigureAwait(false);
        }

        throw new InvalidOperationException("Aby użyć krótkiego kodu serwerowego, aktywuj licencję lub użyj kodu lokalnego (OFT-LOCAL-…).");
    }

    /// <summary>Wspólna licencja: propozycja parowania bez kodu (wymaga potwierdzenia SAS po obu stronach).</summary>
    public async Task<PairedPeerLocalDto> RequestSameLicensePairingAsync(
        string targetActivationId,
        PairingRelationship relationship,
        SyncScopePolicyDto? outboundScope,
        CancellationToken ct)
    {
        var license = _licenseStore.Load();
        var myKeys = _crypto.GetPublicKeys();

        // The credential becomes null either when none is stored or when Unprotect yields null.
        // Both cases lead to the exception below.
        var credential = license.ProtectedCredential is { } cred ? _secretProtector.Unprotect(cred) : null;

        if (_licenseClient is null || license.ActivationId is null || credential is null)
            throw new InvalidOperationException("Parowanie po wspólnej licencji wymaga aktywnej komunikacji z serwerem licencji.");

        // The target is addressed by activation id, not by invite code. The returned server
        // pairing is mirrored into the local table.
        var server = await _licenseClient.RequestSameLicensePairingAsync(
            new RequestSameLicensePairingRequest(license.ActivationId, credential, license.InstallationId, targetActivationId, relationship, outboundScope, myKeys), ct)
            .ConfigureAwait(false);

        return await UpsertFromServerDtoAsync(server, ct).ConfigureAwait(false);
    }

    /// <summary>Potwierdza parowanie po uzgodnieniu kodów SAS z obu urządzeń.</summary>
    public async Task<PairedPeerLocalDto> ConfirmPairingAsync(Guid pairingId, string sasCode, SyncScopePolicyDto? outboundScope, CancellationToken ct)
    {
        var license = _licenseStore.Load();

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // A pairing must already exist locally, created by a claim, a request or a server sync,
        // before it can be confirmed.
        var local = await db.PairedPeers.FirstOrDefaultAsync(p => p.PairingId == pairingId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Nie znaleziono parowania.");

        // The comparison runs only when a SAS is stored. Both sides are trimmed and compared
        // ordinally, so letter case must match exactly. A blank stored SAS skips the comparison.
        if (!string.IsNullOrWhiteSpace(local.SasCode)
            && !string.Equals(local.SasCode.Trim(), sasCode.Trim(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Kod weryfikacyjny SAS nie zgadza się.");
        }

        // When the server is usable, its response is authoritative and replaces the local row
        // through UpsertFromServerDtoAsync.
        if (_licenseClient is not null && license.ActivationId is not null && license.ProtectedCredential is not null
            && _secretProtector.Unprotect(license.ProtectedCredential) is { } credential)
        {
            try
            {
                // The trimmed code is what gets sent.
                var server = await _licenseClient.ConfirmPairingAsync(
                    pairingId,
                    new ConfirmPairingServerRequest(license.ActivationId, credential, license.InstallationId, sasCode.Trim(), outboundScope),
                    ct).ConfigureAwait(false);

                return await UpsertFromServerDtoAsync(server, ct).ConfigureAwait(false);
            }
            catch (LicenseServerException ex) when (!ex.ReachedServer || ex.Code == "pairing_not_found")
            {
                // fall through to offline/local confirmation
            }
        }

        // A local confirmation marks both sides confirmed and makes the pairing Active. From that
        // point PushToPeerAsync and ReceiveEnvelopeAsync accept it.
        local.ConfirmedByMe = true;
        local.ConfirmedByPeer = true;
        local.Status = PairingStatus.Active;
        // `??=` keeps the first confirmation time if the pairing is confirmed again.
        local.ConfirmedAt ??= _clock.GetUtcNow().UtcDateTime;

        // A null scope keeps the scope stored earlier.
        if (outboundScope is not null)
            local.MyOutboundScopeJson = JsonSerializer.Serialize(outboundScope, Json);

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return ToLocalPeerDto(local);
    }

    /// <summary>Połączenie bezpośrednie (mDNS/LAN): utwórz wpis parowania po obustronnie zaakceptowanej wymianie przez sieć lokalną.</summary>
    public async Task<PairedPeerLocalDto> RegisterDirectPeerAsync(
        Guid? pairingId,
        string peerInstallationId,
        string peerDeviceName,
        DevicePlatform peerPlatform,
        PairingRelationship relationship,
        SyncScopePolicyDto myOutboundScope,
        SyncScopePolicyDto peerOutboundScope,
        DevicePublicKeysDto peerPublicKeys,
        string? lanEndpoint,
        CancellationToken ct)
    {
        var myKeys = _crypto.GetPublicKeys();
        // The SAS is stored for display only. This method creates the pairing without comparing it
        // against anything.
        var sasLocal = SasComputation.ComputeSas(myKeys, peerPublicKeys);

        var now = _clock.GetUtcNow();
        // Created already Active and confirmed on both sides. A new Guid is used when the caller
        // supplies no pairing id.
        var localPairing = new PairedPeerEntry
        {
            PairingId = pairingId ?? Guid.NewGuid(),
            PeerActivationId = peerInstallationId,
            PeerInstallationId = peerInstallationId,
            PeerDeviceName = peerDeviceName,
            PeerPlatform = peerPlatform,
            Relationship = relationship,
            Status = PairingStatus.Active,
            InitiatedByMe = true,
            ConfirmedByMe = true,
            ConfirmedByPeer = true,
            MyOutboundScopeJson = JsonSerializer.Serialize(myOutboundScope, Json),
            PeerOutboundScopeJson = JsonSerializer.Serialize(peerOutboundScope, Json),
            PeerSigningPublicKeyPem = peerPublicKeys.SigningPublicKeyPem,
            PeerKeyAgreementPublicKeyPem = peerPublicKeys.KeyAgreementPublicKeyPem,
            PeerFingerprint = peerPublicKeys.Fingerprint,
            SasCode = sasLocal,
            CreatedAt = now.UtcDateTime,
            ConfirmedAt = now.UtcDateTime,
            LastKnownLanEndpoint = lanEndpoint
        };

        // If the pairing id already exists, the row is overwritten. A null lanEndpoint keeps the
        // endpoint already stored (see UpsertLocalPeerAsync).
        return await UpsertLocalPeerAsync(localPairing, ct).ConfigureAwait(false);
    }

    /// <summary>Aktualizuje zakres oraz rolę dla wybranego sparowanego urządzenia (Desktop → Desktop).</summary>
    public async Task<PairedPeerLocalDto> UpdateScopeAsync(Guid pairingId, PairingRelationship? relationship, SyncScopePolicyDto outboundScope, CancellationToken ct)
    {
        var license = _licenseStore.Load();

        // Same pattern as ConfirmPairingAsync: the server result wins when reachable, and the
        // local edit happens only for unreachable servers or pairing_not_found.
        if (_licenseClient is not null && license.ActivationId is not null && license.ProtectedCredential is not null
            && _secretProtector.Unprotect(license.ProtectedCredential) is { } credential)
        {
            try
            {
                var server = await _licenseClient
                    .UpdatePairingScopeAsync(pairingId, new UpdatePairingScopeServerRequest(license.ActivationId, credential, license.InstallationId, relationship, outboundScope), ct)
                    .ConfigureAwait(false);

                return await UpsertFromServerDtoAsync(server, ct).ConfigureAwait(false);
            }
            catch (LicenseServerException ex) when (!ex.ReachedServer || ex.Code == "pairing_not_found")
            {
                // offline fallback below
            }
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var peer = await db.PairedPeers.FirstOrDefaultAsync(p => p.PairingId == pairingId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Nie znaleziono sparowanego urządzenia.");

        // A null relationship keeps the current one. The scope, by contrast, is always replaced.
        if (relationship is not null)
            peer.Relationship = relationship.Value;

        peer.MyOutboundScopeJson = JsonSerializer.Serialize(outboundScope, Json);

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return ToLocalPeerDto(peer);
    }

    /// <summary>
    /// Revocation always finishes locally. Any LicenseServerException from the server call is
    /// swallowed, not just connectivity failures.
    /// </summary>
    public async Task RevokePairingAsync(Guid pairingId, CancellationToken ct)
    {
        var license = _licenseStore.Load();

        if (_licenseClient is not null && license.ActivationId is not null && license.ProtectedCredential is not null
            && _secretProtector.Unprotect(license.ProtectedCredential) is { } credential)
        {
            try
            {
                await _licenseClient
                    .RevokePairingAsync(pairingId, new RevokePairingServerRequest(license.ActivationId, credential, license.InstallationId), ct)
                    .ConfigureAwait(false);
            }
            catch (LicenseServerException)
            {
                // local removal below still applies
            }
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // An unknown pairing id is a silent no-op.
        var local = await db.PairedPeers.FirstOrDefaultAsync(p => p.PairingId == pairingId, ct).ConfigureAwait(false);
        if (local is not null)
        {
            // The row is kept with status Revoked rather than deleted. GetStatusAsync hides it,
            // and the Active filters in push, receive and LAN-endpoint updates exclude it.
            local.Status = PairingStatus.Revoked;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }

    // -------------------------------------------------------------- transfer: outbound

    /// <summary>Buduje zaszyfrowaną paczkę (E2EE) i dostarcza ją do sparowanego urządzenia (LAN → Relay → Folder).</summary>
    public async Task<(SyncOutboxItemDto Item, SyncEnvelopeFile Envelope)> PushToPeerAsync(
        Guid pairingId,
        SyncScopePolicyDto? overrideScope,
        IReadOnlyList<MobileFieldDraftDto>? mobileDrafts = null,
        IReadOnlyDictionary<string, string>? extraBlobs = null,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Only Active pairings can be pushed to. Pending or revoked ones fail with the same
        // message.
        var peer = await db.PairedPeers.FirstOrDefaultAsync(p => p.PairingId == pairingId && p.Status == PairingStatus.Active, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Sparowanie z tym urządzeniem nie jest jeszcze aktywne.");

        // Both peer public keys are needed to encrypt and address the envelope.
        if (string.IsNullOrWhiteSpace(peer.PeerSigningPublicKeyPem) || string.IsNullOrWhiteSpace(peer.PeerKeyAgreementPublicKeyPem))
            throw new InvalidOperationException("Brak kluczy publicznych urządzenia docelowego.");

        // An explicit scope overrides the stored one for this push only. Stored JSON that fails to
        // parse yields the default collaborator scope.
        var scope = overrideScope ?? DeserializeScope(peer.MyOutboundScopeJson);
        // If no fingerprint was stored, it is recomputed from the two PEM strings.
        var peerKeys = new DevicePublicKeysDto(peer.PeerSigningPublicKeyPem, peer.PeerKeyAgreementPublicKeyPem,
            peer.PeerFingerprint ?? SasComputation.Fingerprint(peer.PeerSigningPublicKeyPem, peer.PeerKeyAgreementPublicKeyPem));

        var manifest = await _bundleBuilder.BuildManifestAsync(
            pairingId,
            MyInstallationId,
            MyDeviceName,
            DevicePlatform.Desktop,
            scope,
            mobileDrafts,
            extraBlobs,
            ct).ConfigureAwait(false);

        // The sender cannot know what already exists on the receiver, so every manifest item is
        // counted as created and updates as zero. ReceiveEnvelopeAsync recomputes the real create
        // and update counts on the other side.
        var summary = new SyncPackageSummaryDto(
            ProductsCreated: manifest.Products.Count, ProductsUpdated: 0,
            ClientsCreated: manifest.Clients.Count, ClientsUpdated: 0,
            OffersCreated: manifest.Offers.Count, OffersUpdated: 0,
            MobileDraftsCreated: manifest.MobileFieldDrafts.Count,
            BrandUpdated: manifest.Brand is not null);

        var summaryJson = JsonSerializer.Serialize(summary, Json);

        // The summary hint counts products, clients and offers and is passed to the encryption
        // call together with the manifest.
        var envelope = _crypto.EncryptEnvelope(
            manifest,
            pairingId,
            MyInstallationId,
            MyDeviceName,
            DevicePlatform.Desktop,
            peer.PeerInstallationId,
            peerKeys,
            summaryHint: $"{manifest.Products.Count} prod., {manifest.Clients.Count} kl., {manifest.Offers.Count} of.");

        // Zapis koperty w katalogu outbox
        var outboxDir = Path.Combine(_paths.SyncRoot, "outbox");
        // The outbox copy is written before any delivery attempt. FlushQueuedOutboxAsync re-reads
        // this file for items that stay Queued.
        Directory.CreateDirectory(outboxDir);
        var envelopePath = Path.Combine(outboxDir, envelope.Header.EnvelopeId + ".ofertify-pack");
        // The file name is the envelope id plus the pack extension, the same pattern used by the
        // inbox and drop-folder copies.
        await AtomicFile.WriteAllTextAsync(envelopePath, JsonSerializer.Serialize(envelope, Json), ct).ConfigureAwait(false);

        var now = _clock.GetUtcNow().UtcDateTime;

        // The entry starts Queued and is upgraded only if a transport reports success.
        var outboxEntry = new SyncOutboxEntry
        {
            EnvelopeId = envelope.Header.EnvelopeId,
            PairingId = pairingId,
            RecipientInstallationId = peer.PeerInstallationId,
            RecipientDeviceName = peer.PeerDeviceName,
            Status = SyncOutboxStatus.Queued,
            EnvelopePath = envelopePath,
            SummaryJson = summaryJson,
            CreatedAt = now
        };

        // Returns the name of the tier that worked, or null when none did.
        var deliveredVia = await TryDeliverEnvelopeAsync(peer, envelope, ct).ConfigureAwait(false);
        if (deliveredVia is not null)
        {
            outboxEntry.Status = SyncOutboxStatus.Delivered;
            outboxEntry.DeliveredAt = now;
            outboxEntry.DeliveryTransport = deliveredVia;
            // The peer row is tracked by this context, so LastSyncedAt is saved together with the
            // outbox entry.
            peer.LastSyncedAt = now;
        }

        // The entry is saved whether or not delivery succeeded, so a failed push still appears in
        // the queued count.
        db.SyncOutbox.Add(outboxEntry);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        return (ToOutboxDto(outboxEntry), envelope);
    }

    // -------------------------------------------------------------- transfer: inbound

    /// <summary>Przyjmuje kopertę E2EE (z folderu, P2P, relay) i zapisuje do poczekalni.</summary>
    public async Task<SyncInboxItemDto> ReceiveEnvelopeAsync(SyncEnvelopeFile envelope, string? transport, CancellationToken ct)
    {
        // Deduplicates by EnvelopeId. An envelope already in the inbox returns its stored entry
        // without being decrypted, stored or applied again, so retries from any transport are
        // harmless.
        await using var checkDb = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var existing = await checkDb.SyncInbox.AsNoTracking().FirstOrDefaultAsync(x => x.EnvelopeId == envelope.Header.EnvelopeId, ct).ConfigureAwait(false);
        if (existing is not null)
            return ToInboxDto(existing);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The sender is matched first by the pairing id in the header, then by sender installation
        // id. Both lookups require an Active pairing.
        var peer = await db.PairedPeers.FirstOrDefaultAsync(p => p.PairingId == envelope.Header.PairingId && p.Status == PairingStatus.Active, ct).ConfigureAwait(false)
            ?? await db.PairedPeers.FirstOrDefaultAsync(p => p.PeerInstallationId == envelope.Header.SenderInstallationId && p.Status == PairingStatus.Active, ct).ConfigureAwait(false);

        // Unknown, inactive or keyless senders are rejected with a CryptographicException before
        // any decryption is attempted.
        if (peer is null || string.IsNullOrWhiteSpace(peer.PeerSigningPublicKeyPem) || string.IsNullOrWhiteSpace(peer.PeerKeyAgreementPublicKeyPem))
            throw new CryptographicException("Odrzucono paczkę: nadawca nie znajduje się na liście aktywnie sparowanych urządzeń.");

        var peerKeys = new DevicePublicKeysDto(peer.PeerSigningPublicKeyPem, peer.PeerKeyAgreementPublicKeyPem,
            peer.PeerFingerprint ?? SasComputation.Fingerprint(peer.PeerSigningPublicKeyPem, peer.PeerKeyAgreementPublicKeyPem));

        // Deszyfrowanie i weryfikacja podpisu
        var manifest = _crypto.DecryptAndVerifyEnvelope(envelope, MyInstallationId, peerKeys);

        // The inbox copy is written only after decryption and signature checks have passed. It
        // stores the still-encrypted envelope, so preview and apply decrypt it again through
        // LoadInboxManifestAsync.
        var inboxDir = Path.Combine(_paths.SyncRoot, "inbox");
        Directory.CreateDirectory(inboxDir);
        var envelopePath = Path.Combine(inboxDir, envelope.Header.EnvelopeId + ".ofertify-pack");
        await AtomicFile.WriteAllTextAsync(envelopePath, JsonSerializer.Serialize(envelope, Json), ct).ConfigureAwait(false);

        // The analysis compares the manifest with local data without writing to it. Its per-item
        // actions drive the receiver-side summary.
        var analyzed = await _plannerAndApplier.AnalyzeAsync(manifest, ct).ConfigureAwait(false);
        // Offers have no plain Update action. Both continued revisions and conflicts count as
        // offer updates. Example: two offers marked Create, one RevisionContinued and one Conflict
        // give OffersCreated 2 and OffersUpdated 2.
        var summary = new SyncPackageSummaryDto(
            analyzed.Products.Count(p => p.Action == SyncItemAction.Create),
            analyzed.Products.Count(p => p.Action == SyncItemAction.Update),
            analyzed.Clients.Count(c => c.Action == SyncItemAction.Create),
            analyzed.Clients.Count(c => c.Action == SyncItemAction.Update),
            analyzed.Offers.Count(o => o.Action == SyncItemAction.Create),
            analyzed.Offers.Count(o => o.Action is SyncItemAction.RevisionContinued or SyncItemAction.Conflict),
            analyzed.MobileFieldDrafts.Count,
            analyzed.HasBrandUpdate);

        var now = _clock.GetUtcNow().UtcDateTime;

        var inboxEntry = new SyncInboxEntry
        {
            EnvelopeId = envelope.Header.EnvelopeId,
            PairingId = peer.PairingId,
            SenderInstallationId = envelope.Header.SenderInstallationId,
            SenderDeviceName = peer.PeerDeviceName,
            SenderPlatform = envelope.Header.SenderPlatform,
            Status = SyncPackageStatus.PendingReview,
            Transport = transport,
            SummaryJson = JsonSerializer.Serialize(summary, Json),
            EnvelopePath = envelopePath,
            ReceivedAt = now
        };

        // A fresh context is used for the insert. The Trusted branch reuses it, so the entry is
        // still tracked when its status changes.
        await using var saveDb = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        saveDb.SyncInbox.Add(inboxEntry);
        await saveDb.SaveChangesAsync(ct).ConfigureAwait(false);

        // Relacja zaufana: paczka jest stosowana automatycznie, bez potwierdzenia użytkownika.
        if (peer.Relationship == PairingRelationship.Trusted)
        {
            // Trusted peers skip review. A null selection is passed, and the call is marked as
            // auto-applied. The entry was already saved as PendingReview, so if this apply throws
            // it remains in the inbox for manual handling.
            var (appliedRecord, appliedSummary) = await _plannerAndApplier.ApplyAsync(
                manifest,
                selection: null,
                pairingId: peer.PairingId,
                senderDeviceName: peer.PeerDeviceName,
                autoApplied: true,
                ct).ConfigureAwait(false);

            inboxEntry.Status = SyncPackageStatus.Applied;
            inboxEntry.AppliedAt = appliedRecord.AppliedAt;
            inboxEntry.ApplyId = appliedRecord.Id;
            // The stored summary is replaced by the one the applier returns.
            inboxEntry.SummaryJson = JsonSerializer.Serialize(appliedSummary, Json);
            await saveDb.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        return ToInboxDto(inboxEntry);
    }

    /// <summary>Analizuje paczkę w poczekalni (preview bez zapisu do firmy).</summary>
    public async Task<SyncDiffPreviewDto> PreviewInboxPackageAsync(string envelopeId, CancellationToken ct)
    {
        // Decrypts the stored envelope again and only analyzes it. The inbox entry is discarded,
        // and nothing is written.
        var (_, manifest) = await LoadInboxManifestAsync(envelopeId, ct).ConfigureAwait(false);
        return await _plannerAndApplier.AnalyzeAsync(manifest, ct).ConfigureAwait(false);
    }

    /// <summary>Zatwierdza paczkę z poczekalni i stosuje wybrane zmiany.</summary>
    public async Task<SyncApplyHistoryItemDto> ApplyInboxPackageAsync(string envelopeId, SyncApplySelectionDto selection, CancellationToken ct)
    {
        var (inbox, manifest) = await LoadInboxManifestAsync(envelopeId, ct).ConfigureAwait(false);

        // Only the user's selection is applied. The sender name and pairing come from the inbox
        // row, not from the decrypted manifest.
        var (record, summary) = await _plannerAndApplier.ApplyAsync(
            manifest,
            selection,
            pairingId: inbox.PairingId,
            senderDeviceName: inbox.SenderDeviceName,
            autoApplied: false,
            ct).ConfigureAwait(false);

        return new SyncApplyHistoryItemDto(record.Id, record.EnvelopeId, record.PairingId, record.SenderDeviceName,
            record.AutoApplied, summary, record.AppliedAt, record.UndoneAt);
    }

    /// <summary>
    /// Only the status changes. The envelope file stays in the inbox folder, and the row remains
    /// listed in ListInboxAsync.
    /// </summary>
    public async Task RejectInboxPackageAsync(string envelopeId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var inbox = await db.SyncInbox.FirstOrDefaultAsync(x => x.EnvelopeId == envelopeId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Nie znaleziono paczki w poczekalni.");

        inbox.Status = SyncPackageStatus.Rejected;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Cofa ostatnie lokalne, zastosowane zmiany (Undo).</summary>
    public Task UndoApplyAsync(string applyId, CancellationToken ct)
        => _plannerAndApplier.UndoAsync(applyId, ct);

    // -------------------------------------------------------------- history

    /// <summary>Ostatnie paczki przychodzące (maks. 100).</summary>
    public async Task<IReadOnlyList<SyncInboxItemDto>> ListInboxAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Returns the 100 most recently received packages, whatever their status.
        var items = await db.SyncInbox
            .AsNoTracking()
            .OrderByDescending(x => x.ReceivedAt)
            .Take(100)
            .ToListAsync(ct).ConfigureAwait(false);

        return items.Select(ToInboxDto).ToList();
    }

    /// <summary>Ostatnie paczki wychodzące (maks. 100).</summary>
    public async Task<IReadOnlyList<SyncOutboxItemDto>> ListOutboxAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Returns the 100 most recently created outbox entries, delivered or still queued.
        var items = await db.SyncOutbox
            .AsNoTracking()
            .OrderByDescending(x => x.CreatedAt)
            .Take(100)
            .ToListAsync(ct).ConfigureAwait(false);

        return items.Select(ToOutboxDto).ToList();
    }

    /// <summary>Historia zastosowanych paczek (maks. 100).</summary>
    public async Task<IReadOnlyList<SyncApplyHistoryItemDto>> ListApplyHistoryAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var items = await db.SyncApplies
            .AsNoTracking()
            .OrderByDescending(x => x.AppliedAt)
            .Take(100)
            .ToListAsync(ct).ConfigureAwait(false);

        // Each summary is read back from stored JSON. Malformed JSON gives an all-zero summary
        // instead of failing the whole list.
        return items.Select(a => new SyncApplyHistoryItemDto(a.Id, a.EnvelopeId, a.PairingId, a.SenderDeviceName,
            a.AutoApplied, DeserializeSummary(a.SummaryJson), a.AppliedAt, a.UndoneAt)).ToList();
    }

    // -------------------------------------------------------------- drop folder

    /// <summary>Odbiera koperty oczekujące w folderze synchronizacji.</summary>
    public async Task<int> ScanDropFolderAsync(CancellationToken ct)
    {
        var settings = _settingsStore.Load();
        var dropFolder = settings.SyncDropFolder;
        // Without a usable drop folder, the method returns 0 before flushing the outbox. A queued
        // outbox is therefore not retried from here until a folder is configured.
        if (string.IsNullOrWhiteSpace(dropFolder) || !Directory.Exists(dropFolder))
            return 0;

        // Flush any queued outbound envelopes first
        await FlushQueuedOutboxAsync(ct).ConfigureAwait(false);

        // Two places are scanned. The first is the per-installation subfolder, which
        // TryDeliverEnvelopeAsync on the other device writes into. The second is the folder root,
        // for files placed there by hand.
        var inboxCandidates = new List<string>
        {
            Path.Combine(dropFolder, "inbox", MyInstallationId),
            dropFolder,
        };

        var processed = 0;
        foreach (var folder in inboxCandidates.Where(Directory.Exists))
        {
            // Top-level search only, so scanning the root does not descend into other
            // installations' inbox subfolders.
            foreach (var file in Directory.EnumerateFiles(folder, "*.ofertify-pack", SearchOption.TopDirectoryOnly))
            {
                // Skips files that AtomicFile is still writing.
                if (file.Contains(AtomicFile.TempMarker, StringComparison.Ordinal))
                    continue;

                try
                {
                    var json = await File.ReadAllTextAsync(file, ct).ConfigureAwait(false);
                    var envelope = JsonSerializer.Deserialize<SyncEnvelopeFile>(json, Json);
                    if (envelope is null)
                        continue;

                    // Paczka musi być zaadresowana do tej instalacji.
                    if (!string.Equals(envelope.Header.RecipientInstallationId, MyInstallationId, StringComparison.Ordinal))
                        continue;

                    // The file is deleted only after ReceiveEnvelopeAsync returns. An envelope
                    // already in the inbox also returns normally, so it is deleted and counted as
                    // processed too.
                    await ReceiveEnvelopeAsync(envelope, "DropFolder", ct).ConfigureAwait(false);
                    File.Delete(file);
                    processed++;
                }
                catch (Exception ex)
                {
                    // Any failure, including a rejected sender or a bad signature, is logged and
                    // the file stays in place. It is retried on every later scan.
                    _logger.LogWarning(ex, "Failed to process incoming sync envelope {File} from drop folder", file);
                }
            }
        }

        return processed;
    }

    /// <summary>Zbiera sygnały/paczki WebRTC dla aktywnych parowań.</summary>
    public async Task<int> PollWebRtcSignalsAsync(CancellationToken ct)
    {
        var license = _licenseStore.Load();
        if (_licenseClient is null || license.ActivationId is null || license.ProtectedCredential is null)
            return 0;

        // A credential that cannot be unprotected is treated like having none: no polling takes
        // place.
        var credential = _secretProtector.Unprotect(license.ProtectedCredential);
        if (credential is null) return 0;

        IReadOnlyList<PeerSignalDto> signals;
        try
        {
            // Any server failure ends polling with 0 and without touching local data.
            signals = await _licenseClient.PollPeerSignalsAsync(
                new PollSignalsServerRequest(license.ActivationId, credential, license.InstallationId), ct).ConfigureAwait(false);
        }
        catch (LicenseServerException)
        {
            return 0;
        }

        var received = 0;
        // Only two signal types are handled: envelopes and LAN endpoint announcements. Other types
        // are ignored.
        foreach (var sig in signals)
        {
            if (string.Equals(sig.SignalType, "e2ee-envelope", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var envelope = JsonSerializer.Deserialize<SyncEnvelopeFile>(sig.PayloadJson, Json);
                    if (envelope is not null)
                    {
                        // Duplicate envelopes are counted here as well, because
                        // ReceiveEnvelopeAsync returns the existing entry without throwing.
                        await ReceiveEnvelopeAsync(envelope, "WebRtc", ct).ConfigureAwait(false);
                        received++;
                    }
                }
                catch (Exception ex)
                {
                    // A bad envelope signal is logged and skipped, so the remaining signals are
                    // still processed.
                    _logger.LogWarning(ex, "Failed to ingest WebRTC E2EE envelope signal {Id}", sig.Id);
                }
            }
            else if (string.Equals(sig.SignalType, "lan-endpoint", StringComparison.OrdinalIgnoreCase))
            {
                // The payload is stored as the endpoint URL exactly as received. The LAN tier of
                // TryDeliverEnvelopeAsync uses it on the next push.
                await UpdatePeerLanEndpointAsync(sig.SenderInstallationId, sig.PayloadJson, ct).ConfigureAwait(false);
            }
        }

        // Only ingested envelopes are counted. Endpoint updates do not add to the result.
        return received;
    }

    public async Task UpdatePeerLanEndpointAsync(string peerInstallationId, string endpointUrl, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // One installation can have several active pairings, and all of them get the new endpoint.
        // If none are active, nothing is saved.
        var peers = await db.PairedPeers.Where(p => p.PeerInstallationId == peerInstallationId && p.Status == PairingStatus.Active).ToListAsync(ct).ConfigureAwait(false);
        if (peers.Count > 0)
        {
            foreach (var peer in peers)
                peer.LastKnownLanEndpoint = endpointUrl;

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Próbuje dostarczyć kopertę E2EE (LAN / WebRTC / folder) i zwraca użyty transport.</summary>
    private async Task<string?> TryDeliverEnvelopeAsync(PairedPeerEntry peer, SyncEnvelopeFile envelope, CancellationToken ct)
    {
        // Tier 0: Direct Peer-to-Peer LAN Transfer
        if (!string.IsNullOrWhiteSpace(peer.LastKnownLanEndpoint))
        {
            try
            {
                var url = peer.LastKnownLanEndpoint.TrimEnd('/') + "/api/sync/p2p/envelope";
                using var res = await LanHttp.PostAsJsonAsync(url, envelope, Json, ct).ConfigureAwait(false);
                // A non-success status falls through to the next tier without logging. Only
                // exceptions, including the client timeout, are logged.
                if (res.IsSuccessStatusCode)
                    return "Lan";
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Direct LAN P2P transfer to {Endpoint} did not succeed; falling back to next tier.", peer.LastKnownLanEndpoint);
            }
        }

        // Tier 1: WebRTC/relay signal tunnel
        var license = _licenseStore.Load();
        // The relay tier sends the envelope as an "e2ee-envelope" signal. PollWebRtcSignalsAsync
        // on the receiving device picks it up and passes it to ReceiveEnvelopeAsync.
        if (_licenseClient is not null && license.ActivationId is not null && license.ProtectedCredential is not null
            && _secretProtector.Unprotect(license.ProtectedCredential) is { } cred)
        {
            try
            {
                var envelopeJson = JsonSerializer.Serialize(envelope, Json);
                await _licenseClient.SendPeerSignalAsync(
                    new SendSignalServerRequest(license.ActivationId, cred, license.InstallationId, peer.PairingId, peer.PeerInstallationId, "e2ee-envelope", envelopeJson),
                    ct).ConfigureAwait(false);
                // Success means only that the server accepted the signal, not that the peer has
                // received it.
                return "WebRtc";
            }
            catch (LicenseServerException)
            {
                // fall back to local drop folder
            }
        }

        // Tier 2: Local Drop Folder
        var dropFolder = _settingsStore.Load().SyncDropFolder;
        // Writes into inbox/<peer installation id> under the shared folder. This matches the first
        // location that ScanDropFolderAsync checks on the receiving device.
        if (!string.IsNullOrWhiteSpace(dropFolder) && Directory.Exists(dropFolder))
        {
            var peerInbox = Path.Combine(dropFolder, "inbox", peer.PeerInstallationId);
            Directory.CreateDirectory(peerInbox);
            var targetPath = Path.Combine(peerInbox, envelope.Header.EnvelopeId + ".ofertify-pack");

            // The atomic write means the receiver's scan either skips the temp file or sees the
            // complete envelope.
            await AtomicFile.WriteAllTextAsync(targetPath, JsonSerializer.Serialize(envelope, Json), ct).ConfigureAwait(false);
            return "DropFolder";
        }

        // Nothing delivered; the envelope stays queued for FlushQueuedOutboxAsync.
        return null;
    }

    /// <summary>Attempts to deliver all pending queued SyncOutbox envelopes.</summary>
    private async Task FlushQueuedOutboxAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // All queued items are retried on each flush, however old they are.
        var queued = await db.SyncOutbox.Where(x => x.Status == SyncOutboxStatus.Queued).ToListAsync(ct).ConfigureAwait(false);
        if (queued.Count == 0) return;

        // Items whose pairing is no longer Active, or whose outbox file has been removed, are
        // skipped and stay Queued.
        var peers = await db.PairedPeers.Where(p => p.Status == PairingStatus.Active).ToDictionaryAsync(p => p.PairingId, ct).ConfigureAwait(false);
        var now = _clock.GetUtcNow().UtcDateTime;

        foreach (var item in queued)
        {
            if (!peers.TryGetValue(item.PairingId, out var peer) || !File.Exists(item.EnvelopePath))
                continue;

            // Reads back the outbox copy written by PushToPeerAsync and sends it unchanged, so the
            // envelope id stays the same across retries.
            var env = JsonSerializer.Deserialize<SyncEnvelopeFile>(await File.ReadAllTextAsync(item.EnvelopePath, ct).ConfigureAwait(false), Json);
            if (env is null) continue;

            var transport = await TryDeliverEnvelopeAsync(peer, env, ct).ConfigureAwait(false);
            if (transport is not null)
            {
                item.Status = SyncOutboxStatus.Delivered;
                item.DeliveredAt = now;
                item.DeliveryTransport = transport;
                // The peer dictionary holds tracked entities from this context, so LastSyncedAt is
                // saved by the single SaveChangesAsync after the loop.
                peer.LastSyncedAt = now;
            }
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    private async Task<(SyncInboxEntry, SyncPayloadManifest)> LoadInboxManifestAsync(string envelopeId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Read without tracking. Callers that need to change the row load it again in their own
        // context.
        var inbox = await db.SyncInbox.AsNoTracking().FirstOrDefaultAsync(x => x.EnvelopeId == envelopeId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Nie znaleziono paczki synchronizacji.");

        // The peer is looked up by PairingId alone, without the Active filter used when the
        // envelope was received.
        var peer = await db.PairedPeers.AsNoTracking().FirstOrDefaultAsync(p => p.PairingId == inbox.PairingId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Nie znaleziono sparowanego urządzenia.");

        // Reports a missing or corrupt inbox copy as InvalidOperationException, not as a file or
        // JSON error.
        if (!File.Exists(inbox.EnvelopePath))
            throw new InvalidOperationException("Plik koperty synchronizacji nie istnieje na dysku.");

        var json = await File.ReadAllTextAsync(inbox.EnvelopePath, ct).ConfigureAwait(false);
        var envelope = JsonSerializer.Deserialize<SyncEnvelopeFile>(json, Json) ?? throw new InvalidOperationException("Uszkodzony plik koperty synchronizacji.");

        var peerKeys = new DevicePublicKeysDto(peer.PeerSigningPublicKeyPem, peer.PeerKeyAgreementPublicKeyPem, peer.PeerFingerprint ?? "");
        // Decrypts the envelope as addressed to this installation and checks the signature against
        // the peer's stored keys.
        var manifest = _crypto.DecryptAndVerifyEnvelope(envelope, MyInstallationId, peerKeys);

        return (inbox, manifest);
    }

    // -------------------------------------------------------------- sync local peers cache

    private async Task SyncLocalPeersFromServerAsync(IReadOnlyList<PairedPeerServerDto> serverPeers, CancellationToken ct)
    {
        // Add-or-update for each pairing the server lists, followed by a single save. Local rows
        // missing from the server list, such as offline pairings, are left untouched.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        foreach (var s in serverPeers)
        {
            var local = await db.PairedPeers.FirstOrDefaultAsync(p => p.PairingId == s.PairingId, ct).ConfigureAwait(false);
            if (local is null)
            {
                // New rows take the server's CreatedAt, so the ordering in GetStatusAsync follows
                // the server timestamps.
                local = new PairedPeerEntry { PairingId = s.PairingId, CreatedAt = s.CreatedAt };
                db.PairedPeers.Add(local);
            }

            ApplyServerDto(local, s);
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same add-or-update as above for a single server pairing, returning the mapped local view.
    /// </summary>
    private async Task<PairedPeerLocalDto> UpsertFromServerDtoAsync(PairedPeerServerDto s, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var existing = await db.PairedPeers.FirstOrDefaultAsync(p => p.PairingId == s.PairingId, ct).ConfigureAwait(false);
        if (existing is null)
        {
            existing = new PairedPeerEntry { PairingId = s.PairingId, CreatedAt = s.CreatedAt };
            db.PairedPeers.Add(existing);
        }

        ApplyServerDto(existing, s);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return ToLocalPeerDto(existing);
    }

    /// <summary>
    /// Upsert keyed by PairingId for locally created pairings. An existing row is overwritten field
    /// by field, except InitiatedByMe, CreatedAt and LastSyncedAt, which keep their earlier values.
    /// </summary>
    private async Task<PairedPeerLocalDto> UpsertLocalPeerAsync(PairedPeerEntry incoming, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var existing = await db.PairedPeers.FirstOrDefaultAsync(p => p.PairingId == incoming.PairingId, ct).ConfigureAwait(false);
        if (existing is null)
        {
            db.PairedPeers.Add(incoming);
            existing = incoming;
        }
        else
        {
            existing.PeerActivationId = incoming.PeerActivationId;
            existing.PeerInstallationId = incoming.PeerInstallationId;
            existing.PeerDeviceName = incoming.PeerDeviceName;
            existing.PeerPlatform = incoming.PeerPlatform;
            existing.Relationship = incoming.Relationship;
            existing.Status = incoming.Status;
            existing.ConfirmedByMe = incoming.ConfirmedByMe;
            existing.ConfirmedByPeer = incoming.ConfirmedByPeer;
            existing.MyOutboundScopeJson = incoming.MyOutboundScopeJson;
            existing.PeerOutboundScopeJson = incoming.PeerOutboundScopeJson;
            existing.PeerSigningPublicKeyPem = incoming.PeerSigningPublicKeyPem;
            existing.PeerKeyAgreementPublicKeyPem = incoming.PeerKeyAgreementPublicKeyPem;
            existing.PeerFingerprint = incoming.PeerFingerprint;
            existing.SasCode = incoming.SasCode;
            existing.ConfirmedAt = incoming.ConfirmedAt;
            // An incoming null endpoint keeps the last known LAN address, so a re-claim does not
            // erase a known endpoint.
            existing.LastKnownLanEndpoint = incoming.LastKnownLanEndpoint ?? existing.LastKnownLanEndpoint;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return ToLocalPeerDto(existing);
    }

    /// <summary>
    /// Overwrites every server-owned field. A null PeerPublicKeys clears all three key fields.
    /// LastKnownLanEndpoint and LastSyncedAt are never touched here, so LAN discovery and sync
    /// history survive a server refresh.
    /// </summary>
    private static void ApplyServerDto(PairedPeerEntry target, PairedPeerServerDto s)
    {
        target.PeerActivationId = s.PeerActivationId;
        target.PeerInstallationId = s.PeerInstallationId;
        target.PeerDeviceName = s.PeerDeviceName;
        target.PeerPlatform = s.PeerPlatform;
        target.Relationship = s.Relationship;
        target.Status = s.Status;
        target.InitiatedByMe = s.InitiatedByMe;
        target.ConfirmedByMe = s.ConfirmedByMe;
        target.ConfirmedByPeer = s.ConfirmedByPeer;
        // A null scope is serialized as the JSON literal null. DeserializeScope later turns it
        // into the default collaborator scope.
        target.MyOutboundScopeJson = JsonSerializer.Serialize(s.MyOutboundScope, Json);
        target.PeerOutboundScopeJson = JsonSerializer.Serialize(s.PeerOutboundScope, Json);
        target.PeerSigningPublicKeyPem = s.PeerPublicKeys?.SigningPublicKeyPem;
        target.PeerKeyAgreementPublicKeyPem = s.PeerPublicKeys?.KeyAgreementPublicKeyPem;
        target.PeerFingerprint = s.PeerPublicKeys?.Fingerprint;
        target.SasCode = s.SasCode;
        target.ConfirmedAt = s.ConfirmedAt;
    }

    private static PairedPeerLocalDto ToLocalPeerDto(PairedPeerEntry p)
    {
        // Keys are exposed only when both PEM strings are present. A row with one key or none
        // shows no keys at all.
        DevicePublicKeysDto? keys = null;
        if (!string.IsNullOrWhiteSpace(p.PeerSigningPublicKeyPem) && !string.IsNullOrWhiteSpace(p.PeerKeyAgreementPublicKeyPem))
        {
            keys = new DevicePublicKeysDto(p.PeerSigningPublicKeyPem, p.PeerKeyAgreementPublicKeyPem, p.PeerFingerprint ?? "");
        }

        return new PairedPeerLocalDto(
            p.PairingId,
            p.PeerActivationId,
            p.PeerInstallationId,
            p.PeerDeviceName,
            p.PeerPlatform,
            p.Relationship,
            p.Status,
            p.InitiatedByMe,
            p.ConfirmedByMe,
            p.ConfirmedByPeer,
            DeserializeScope(p.MyOutboundScopeJson),
            DeserializeScope(p.PeerOutboundScopeJson),
            keys,
            p.SasCode,
            p.CreatedAt,
            p.ConfirmedAt,
            p.LastSyncedAt,
            p.LastKnownLanEndpoint);
    }

    private static SyncInboxItemDto ToInboxDto(SyncInboxEntry x) =>
        new(x.EnvelopeId, x.PairingId, x.SenderInstallationId, x.SenderDeviceName, x.SenderPlatform,
            x.Status, x.Transport, DeserializeSummary(x.SummaryJson), x.ReceivedAt, x.AppliedAt, x.ApplyId);

    private static SyncOutboxItemDto ToOutboxDto(SyncOutboxEntry x) =>
        new(x.EnvelopeId, x.PairingId, x.RecipientInstallationId, x.RecipientDeviceName, x.Status,
            DeserializeSummary(x.SummaryJson), x.CreatedAt, x.DeliveredAt, x.DeliveryTransport);

    /// <summary>
    /// Scope JSON that is malformed or the literal null falls back to the default collaborator
    /// scope instead of throwing.
    /// </summary>
    private static SyncScopePolicyDto DeserializeScope(string? json)
    {
        try
        {
            return JsonSerializer.Deserialize<SyncScopePolicyDto>(json!, Json) ?? SyncScopePolicyDto.DefaultCollaborator();
        }
        catch (JsonException)
        {
            return SyncScopePolicyDto.DefaultCollaborator();
        }
    }

    /// <summary>
    /// Summary JSON that is malformed or the literal null falls back to an all-zero summary with no
    /// brand update.
    /// </summary>
    private static SyncPackageSummaryDto DeserializeSummary(string? json)
    {
        try
        {
            return JsonSerializer.Deserialize<SyncPackageSummaryDto>(json!, Json)
                ?? new SyncPackageSummaryDto(0, 0, 0, 0, 0, 0, 0, false);
        }
        catch (JsonException)
        {
            return new SyncPackageSummaryDto(0, 0, 0, 0, 0, 0, 0, false);
        }
    }

    /// <summary>Token zaproszenia offline zakodowany w kodzie OFT-LOCAL-.</summary>
    private sealed record OfflineInviteToken(
        Guid InviteId,
        string InitiatorInstallationId,
        string InitiatorDeviceName,
        DevicePlatform InitiatorPlatform,
        PairingRelationship Relationship,
        SyncScopePolicyDto? OutboundScope,
        DevicePublicKeysDto PublicKeys,
        DateTimeOffset ExpiresAt);
}
