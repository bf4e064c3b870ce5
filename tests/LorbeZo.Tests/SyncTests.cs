/*
 * Exercises the local sync API end to end by starting two or more TestApi hosts on temporary
 * folders and driving them only over HTTP. The helpers set up the usual sequence. Each side reads
 * the other's /status and registers it as a direct peer under one shared pairing id. The sender
 * then pushes a package, and the receiver previews, applies, rejects or undoes it. How a push
 * travels depends on the pairing: with a LAN address it goes straight to the peer, with a shared
 * drop folder the receiver must scan, and with neither it stays queued.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Endpoints;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Sync;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Sync;

namespace LorbeZo.Tests;

/// <summary>Device sync between two local instances (A sends, B receives).</summary>
public sealed class SyncTests
{
    /// <summary>
    /// Shared read-only across tests; ScopeLimitsWhatIsSent passes it to one push to override a
    /// narrower pairing scope for that push only.
    /// </summary>
    private static readonly SyncScopePolicyDto Full = SyncScopePolicyDto.FullOwnDevice();
    private static readonly HttpMethod Post = HttpMethod.Post;

    /// <summary>
    /// Status carries this instance's installation id, device name and public keys, which
    /// RegisterAsync copies onto the other instance.
    /// </summary>
    private static Task<LocalSyncStatusDto> StatusAsync(TestApi api) => api.GetAsync<LocalSyncStatusDto>("/api/sync/status");

    /// <summary>Each side registers the other from its /status under one pairing id.</summary>
    private static async Task<Guid> PairAsync(TestApi a, TestApi b, SyncScopePolicyDto scope, bool lan = false)
    {
        // One fresh id is registered on both sides, so A's pairing record and B's refer to the
        // same pairing, and PushAsync addresses it by this id.
        Guid id = Guid.NewGuid();
        await RegisterAsync(a, b, id, scope, lan);
        await RegisterAsync(b, a, id, scope, lan);
        return id;
    }

    private static async Task<PairedPeerLocalDto> RegisterAsync(TestApi self, TestApi peer, Guid id,
        SyncScopePolicyDto scope, bool lan, PairingRelationship relationship = PairingRelationship.Collaborator)
    {
        LocalSyncStatusDto p = await StatusAsync(peer);
        return await self.SendAsync<PairedPeerLocalDto>(Post, "/api/sync/pairings/direct",
            new RegisterDirectSyncPeerInput(id, p.MyInstallationId, p.MyDeviceName, DevicePlatform.Desktop, relationship,
                scope, scope, p.MyPublicKeys, lan ? peer.BaseAddress.ToString().TrimEnd('/') : null));
    }

    /// <summary>
    /// A null scope sends no override, so the pairing's registered scope decides what goes into the
    /// package; ScopeLimitsWhatIsSent shows both cases.
    /// </summary>
    private static Task<SyncOutboxItemDto> PushAsync(TestApi a, Guid id, SyncScopePolicyDto? scope = null) =>
        a.SendAsync<SyncOutboxItemDto>(Post, $"/api/sync/pairings/{id}/push", new PushSyncPackageInput(scope));

    /// <summary>
    /// The preview is recomputed against B's current data on each call, which is why the tests call
    /// it again after apply, undo and local edits.
    /// </summary>
    private static Task<SyncDiffPreviewDto> PreviewAsync(TestApi b, string envelopeId) =>
        b.GetAsync<SyncDiffPreviewDto>($"/api/sync/inbox/{envelopeId}/preview");

    /// <summary>
    /// The second argument is the LAN discovery flag (StatusAndSettings reads it back as
    /// LanDiscoveryEnabled). The typed call makes any error status fail the test.
    /// </summary>
    private static Task SetDropFolderAsync(TestApi api, string folder) =>
        api.SendAsync<LocalSyncStatusDto>(HttpMethod.Put, "/api/sync/settings", new SyncSettingsInput(folder, false));

    [Fact]
    public async Task StatusAndSettings()
    {
        await using TestApi a = await TestApi.StartAsync();
        LocalSyncStatusDto status = await StatusAsync(a);
        Assert.NotEmpty(status.MyInstallationId);

        // Kept under a.Root so DisposeAsync deletes it; it need not exist beforehand, since saving
        // the settings creates it.
        string drop = Path.Combine(a.Root, "drop");
        LocalSyncStatusDto saved = await a.SendAsync<LocalSyncStatusDto>(HttpMethod.Put, "/api/sync/settings",
            new SyncSettingsInput(drop, true));
        Assert.Equal(drop, saved.SyncDropFolder);
        Assert.True(saved.LanDiscoveryEnabled);
        Assert.True(Directory.Exists(drop));
        // Saving settings must not change the installation's public keys.
        Assert.Equal(status.MyPublicKeys, (await StatusAsync(a)).MyPublicKeys);

        // The untyped SendAsync returns the 400 for inspection instead of failing the test as the
        // typed overload would.
        HttpResponseMessage relative = await a.SendAsync(HttpMethod.Put, "/api/sync/settings", new SyncSettingsInput("drop", false));
        Assert.Equal(HttpStatusCode.BadRequest, relative.StatusCode);
    }

    [Fact]
    public async Task FolderDropPreviewApplyRejectUndo()
    {
        // A gets demo data so its package holds products, clients and offers; B starts empty, so
        // every product previews as Create.
        await using TestApi a = await TestApi.StartAsync(null, "--LocalApi:SeedDemoData=true");
        await using TestApi b = await TestApi.StartAsync();
        string drop = Path.Combine(a.Root, "drop");
        // Both instances point at one folder and no LAN address is registered, so the push can
        // only travel through the drop folder.
        await SetDropFolderAsync(a, drop);
        await SetDropFolderAsync(b, drop);
        Guid id = await PairAsync(a, b, Full);

        SyncOutboxItemDto sent = await PushAsync(a, id);
        // Delivered means written to the folder; B sees nothing until it scans.
        Assert.Equal(("DropFolder", SyncOutboxStatus.Delivered), (sent.DeliveryTransport, sent.Status));
        Assert.Contains(await a.GetAsync<List<SyncOutboxItemDto>>("/api/sync/outbox"), o => o.EnvelopeId == sent.EnvelopeId);

        // The scan moves the package into B's inbox as PendingReview.
        await b.SendAsync<LocalSyncStatusDto>(Post, "/api/sync/scan-folder");
        SyncInboxItemDto received = Assert.Single(await b.GetAsync<List<SyncInboxItemDto>>("/api/sync/inbox"));
        Assert.Equal((sent.EnvelopeId, SyncPackageStatus.PendingReview), (received.EnvelopeId, received.Status));
        SyncDiffPreviewDto preview = await PreviewAsync(b, sent.EnvelopeId);
        Assert.All(preview.Products, p => Assert.Equal(SyncItemAction.Create, p.Action));
        Assert.NotEmpty(preview.Clients);
        Assert.NotEmpty(preview.Offers);

        // An empty selection applies the whole preview: the created counts equal the preview's
        // item counts.
        SyncApplyHistoryItemDto applied = await b.SendAsync<SyncApplyHistoryItemDto>(Post,
            $"/api/sync/inbox/{sent.EnvelopeId}/apply", new SyncApplySelectionDto());
        Assert.Equal((preview.Products.Count, preview.Clients.Count, preview.Offers.Count),
            (applied.Summary.ProductsCreated, applied.Summary.ClientsCreated, applied.Summary.OffersCreated));

        // A second package finds everything in place; it is rejected.
        SyncOutboxItemDto again = await PushAsync(a, id);
        await b.SendAsync<LocalSyncStatusDto>(Post, "/api/sync/scan-folder");
        SyncDiffPreviewDto second = await PreviewAsync(b, again.EnvelopeId);
        Assert.All(second.Products, p => Assert.Equal(SyncItemAction.Unchanged, p.Action));
        Assert.All(second.Offers, o => Assert.Equal(SyncItemAction.Unchanged, o.Action));
        // Reject answers 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent,
            (await b.SendAsync(Post, $"/api/sync/inbox/{again.EnvelopeId}/reject")).StatusCode);

        // Undoing the first apply leaves one history entry marked UndoneAt. The first package
        // becomes Undone and the rejected one stays Rejected.
        Assert.Equal(HttpStatusCode.NoContent,
            (await b.SendAsync(Post, $"/api/sync/history/{applied.ApplyId}/undo")).StatusCode);
        Assert.NotNull(Assert.Single(await b.GetAsync<List<SyncApplyHistoryItemDto>>("/api/sync/history")).UndoneAt);
        List<SyncInboxItemDto> inbox = await b.GetAsync<List<SyncInboxItemDto>>("/api/sync/inbox");
        Assert.Equal(SyncPackageStatus.Undone, inbox.Single(x => x.EnvelopeId == sent.EnvelopeId).Status);
        Assert.Equal(SyncPackageStatus.Rejected, inbox.Single(x => x.EnvelopeId == again.EnvelopeId).Status);
        // The rejected package's offers preview as Create again, so the undo removed what the
        // apply had created.
        Assert.All((await PreviewAsync(b, again.EnvelopeId)).Offers, o => Assert.Equal(SyncItemAction.Create, o.Action));
    }

    [Fact]
    public async Task InviteClaimConfirmScopeRevoke()
    {
        await using TestApi a = await TestApi.StartAsync();
        await using TestApi b = await TestApi.StartAsync();
        SyncScopePolicyDto scope = SyncScopePolicyDto.DefaultCollaborator();

        // The invite code must start with "OFT-LOCAL-". Claiming it on B gives a pairing whose id
        // is the invite id, in PendingPeer until confirmed.
        CreatePairingInviteResponse invite = await a.SendAsync<CreatePairingInviteResponse>(Post,
            "/api/sync/pairings/invites", new CreateSyncInviteInput(PairingRelationship.Collaborator, scope));
        Assert.StartsWith("OFT-LOCAL-", invite.InviteCode);
        PairedPeerLocalDto claimed = await b.SendAsync<PairedPeerLocalDto>(Post, "/api/sync/pairings/claim",
            new ClaimSyncInviteInput(invite.InviteCode, scope));
        Assert.Equal((invite.InviteId, PairingStatus.PendingPeer), (claimed.PairingId, claimed.Status));

        // The inviter registers the claimer under the invite's id; both show the same SAS.
        PairedPeerLocalDto onA = await RegisterAsync(a, b, invite.InviteId, scope, lan: false);
        Assert.Equal(claimed.SasCode, onA.SasCode);
        string confirm = $"/api/sync/pairings/{invite.InviteId}/confirm";
        // Picks a code that surely differs from the real one ("000001" only when the real one is
        // "000000"). It must be refused before the real code makes the pairing Active.
        string wrong = claimed.SasCode == "000000" ? "000001" : "000000";
        Assert.Equal(HttpStatusCode.BadRequest, (await b.SendAsync(Post, confirm, new ConfirmSyncPairingInput(wrong))).StatusCode);
        Assert.Equal(PairingStatus.Active,
            (await b.SendAsync<PairedPeerLocalDto>(Post, confirm, new ConfirmSyncPairingInput(claimed.SasCode))).Status);

        // Changing relationship and outbound scope on A is echoed back in the response.
        PairedPeerLocalDto changed = await a.SendAsync<PairedPeerLocalDto>(HttpMethod.Put,
            $"/api/sync/pairings/{invite.InviteId}/scope", new UpdateSyncScopeInput(PairingRelationship.Trusted, Full));
        Assert.Equal((PairingRelationship.Trusted, Full), (changed.Relationship, changed.MyOutboundScope));

        // Server pairing needs an active licence: without one both answer with the local error.
        HttpResponseMessage sameLicense = await a.SendAsync(Post, "/api/sync/pairings/same-license",
            new RequestSameLicenseSyncInput("act_1", PairingRelationship.SameUser, scope));
        HttpResponseMessage shortCode = await a.SendAsync(Post, "/api/sync/pairings/claim", new ClaimSyncInviteInput("123456", scope));
        // Both refusals are checked in one tuple comparison.
        Assert.Equal((HttpStatusCode.BadRequest, HttpStatusCode.BadRequest), (sameLicense.StatusCode, shortCode.StatusCode));

        // Only B's side is removed and checked; its status then lists no peers.
        Assert.Equal(HttpStatusCode.NoContent, (await b.SendAsync(HttpMethod.Delete, $"/api/sync/pairings/{invite.InviteId}")).StatusCode);
        Assert.Empty((await StatusAsync(b)).Peers);
    }

    [Fact]
    public async Task PushOverLoopbackAndBackgroundPass()
    {
        await using TestApi a = await TestApi.StartAsync(null, "--LocalApi:SeedDemoData=true");
        await using TestApi b = await TestApi.StartAsync();
        string drop = Path.Combine(a.Root, "drop");
        await SetDropFolderAsync(a, drop);
        await SetDropFolderAsync(b, drop);
        // With lan each side knows the other's address, so the push is posted directly and lands
        // in B's inbox without a folder scan.
        Guid id = await PairAsync(a, b, Full, lan: true);

        SyncOutboxItemDto sent = await PushAsync(a, id);
        Assert.Equal("Lan", sent.DeliveryTransport);
        Assert.Equal("Lan", Assert.Single(await b.GetAsync<List<SyncInboxItemDto>>("/api/sync/inbox")).Transport);

        // B is closed: the package goes to the drop folder, and B's background pass takes it on start.
        await b.StopAsync();
        // With B down, the push falls back to the shared drop folder.
        Assert.Equal("DropFolder", (await PushAsync(a, id)).DeliveryTransport);
        await using TestApi restarted = await TestApi.StartAsync(b.Root);
        // Polls up to 100 times at 100 ms (about 10 s) until both packages, the LAN one and the
        // folder one, are pending; the assertion below fails if the background pass has not run by
        // then.
        for (int i = 0; i < 100 && (await StatusAsync(restarted)).PendingInboxCount < 2; i++) await Task.Delay(100);
        Assert.Equal(2, (await StatusAsync(restarted)).PendingInboxCount);
    }

    [Fact]
    public async Task MobileSnapshotAndFieldCapture()
    {
        await using TestApi a = await TestApi.StartAsync(null, "--LocalApi:SeedDemoData=true");
        await using TestApi phone = await TestApi.StartAsync();
        Guid id = Guid.NewGuid();
        // Only A registers the phone; A serves the snapshot and accepts captures under this
        // pairing id without the phone registering A.
        await RegisterAsync(a, phone, id, SyncScopePolicyDto.MobileCompanion(), lan: false, PairingRelationship.PhonePdaOffice);

        MobileDownstreamSnapshotDto snapshot = await a.GetAsync<MobileDownstreamSnapshotDto>($"/api/sync/mobile/{id}/snapshot");
        // Demo data fills all three lists, and every catalog item comes without a purchase price.
        Assert.All(new[] { snapshot.Catalog.Count, snapshot.Clients.Count, snapshot.Offers.Count }, n => Assert.True(n > 0));
        Assert.All(snapshot.Catalog, p => Assert.Null(p.PurchasePriceNet));
        Guid noOffers = Guid.NewGuid();
        // A second pairing to the same phone, copied from MobileCompanion with offers switched
        // off, yields an empty offer list.
        await RegisterAsync(a, phone, noOffers, SyncScopePolicyDto.MobileCompanion() with { Offers = OffersScopeMode.None }, lan: false, PairingRelationship.PhonePdaOffice);
        Assert.Empty((await a.GetAsync<MobileDownstreamSnapshotDto>($"/api/sync/mobile/{noOffers}/snapshot")).Offers);

        // The phone picks the offer id itself: "off_" plus 32 hex digits from the "N" format.
        MobileFieldDraftDto draft = new()
        {
            OfferId = "off_" + Guid.NewGuid().ToString("N"),
            Title = "Wizja lokalna — łazienka",
            MeasuredItems = [new MobileMeasuredItemDto("", ItemKind.Material, "Płytki ścienne", 12.5m, "m2")],
        };
        // Capture creates one draft offer on A, which then shows in the offers list.
        SyncApplyHistoryItemDto captured = await a.SendAsync<SyncApplyHistoryItemDto>(Post,
            $"/api/sync/mobile/{id}/capture", new MobileFieldCaptureInput(draft));
        Assert.Equal(1, captured.Summary.MobileDraftsCreated);
        Assert.Contains(draft.Title, await a.Client.GetStringAsync("/api/offers"));

        // The phone's next capture of the same offer replaces it as its next revision, under the same number.
        OfferDetailDto first = await a.GetAsync<OfferDetailDto>($"/api/offers/{draft.OfferId}");
        await a.SendAsync<SyncApplyHistoryItemDto>(Post, $"/api/sync/mobile/{id}/capture",
            new MobileFieldCaptureInput(draft with { Title = "Wizja lokalna — łazienka i WC" }));
        OfferDetailDto second = await a.GetAsync<OfferDetailDto>($"/api/offers/{draft.OfferId}");
        // The number stays the same while the title takes the second capture's value.
        Assert.Equal((first.Number, "Wizja lokalna — łazienka i WC"), (second.Number, second.Title));

        // An unknown pairing id gives 404; the raw client is used so the status can be read
        // instead of failing.
        Assert.Equal(HttpStatusCode.NotFound, (await a.Client.GetAsync($"/api/sync/mobile/{Guid.NewGuid()}/snapshot")).StatusCode);
    }

    [Fact]
    public async Task EnvelopeForAnotherDeviceOrTamperedIsRefused()
    {
        await using TestApi a = await TestApi.StartAsync(null, "--LocalApi:SeedDemoData=true");
        await using TestApi b = await TestApi.StartAsync();
        // With no drop folder and no LAN address the push cannot deliver, so it stays Queued with
        // its file in A's outbox folder.
        Guid id = await PairAsync(a, b, Full);
        SyncOutboxItemDto queued = await PushAsync(a, id);
        Assert.Equal(SyncOutboxStatus.Queued, queued.Status);
        // Reads the queued package straight from disk at sync/outbox/<envelopeId>.ofertify-pack
        // under A's AppData root.
        SyncEnvelopeFile envelope = JsonSerializer.Deserialize<SyncEnvelopeFile>(await File.ReadAllTextAsync(
            Path.Combine(a.AppDataRoot, "sync", "outbox", queued.EnvelopeId + ".ofertify-pack")), TestApi.Json)!;

        // Flipping the lowest bit of the first ciphertext byte changes nothing else; `with` leaves
        // the original envelope intact for the later posts.
        byte[] cipher = Convert.FromBase64String(envelope.CiphertextBase64);
        cipher[0] ^= 1;
        SyncEnvelopeFile tampered = envelope with { CiphertextBase64 = Convert.ToBase64String(cipher) };

        using HttpClient open = new(); // the peer route needs no session
        // A refuses the envelope addressed to B, and B refuses the tampered copy. The empty inbox
        // shows neither was stored. B then accepts the intact envelope, so the earlier refusal
        // came from the flipped bit.
        Assert.Equal(HttpStatusCode.Forbidden, (await open.PostAsJsonAsync(new Uri(a.BaseAddress, "/api/sync/p2p/envelope"), envelope, TestApi.Json)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await open.PostAsJsonAsync(new Uri(b.BaseAddress, "/api/sync/p2p/envelope"), tampered, TestApi.Json)).StatusCode);
        Assert.Empty(await b.GetAsync<List<SyncInboxItemDto>>("/api/sync/inbox"));
        Assert.Equal(HttpStatusCode.OK, (await open.PostAsJsonAsync(new Uri(b.BaseAddress, "/api/sync/p2p/envelope"), envelope, TestApi.Json)).StatusCode);
    }

    [Fact]
    public async Task ScopeLimitsWhatIsSent()
    {
        await using TestApi a = await TestApi.StartAsync(null, "--LocalApi:SeedDemoData=true");
        await using TestApi b = await TestApi.StartAsync();
        // Sales-only catalog with no clients and no offers.
        SyncScopePolicyDto catalogOnly = new() { Catalog = CatalogScopeMode.SalesOnly, Clients = ClientsScopeMode.None, Offers = OffersScopeMode.None };
        // lan makes each package reach B's inbox at once, so it can be previewed without a scan.
        Guid id = await PairAsync(a, b, catalogOnly, lan: true);

        SyncDiffPreviewDto limited = await PreviewAsync(b, (await PushAsync(a, id)).EnvelopeId);
        Assert.NotEmpty(limited.Products);
        // A sales-only catalog leaves out purchase prices.
        Assert.All(limited.Products, p => Assert.Null(p.NewPurchasePriceNet));
        Assert.Empty(limited.Clients);
        Assert.Empty(limited.Offers);

        // The Full override applies to this push only; purchase prices and offers now appear.
        SyncDiffPreviewDto full = await PreviewAsync(b, (await PushAsync(a, id, Full)).EnvelopeId);
        Assert.Contains(full.Products, p => p.NewPurchasePriceNet is not null);
        Assert.NotEmpty(full.Offers);
    }

    [Fact]
    public async Task UndoRestoresTheStateBeforeApply()
    {
        await using TestApi a = await TestApi.StartAsync(null, "--LocalApi:SeedDemoData=true");
        await using TestApi b = await TestApi.StartAsync();
        Guid id = await PairAsync(a, b, Full, lan: true);
        string envelopeId = (await PushAsync(a, id)).EnvelopeId;

        // B already has one of A's products (same SKU) at another price: the package updates it.
        SyncProductDiffDto incoming = (await PreviewAsync(b, envelopeId)).Products.First(p => !string.IsNullOrEmpty(p.Sku));
        // The local product reuses the incoming SKU, category and unit at a sale price of "1.00",
        // turning that item's action from Create into Update with old price 1.00.
        await b.SendAsync<JsonElement>(Post, "/api/products", new ProductInput(ProductKind.Product, ItemKind.Material,
            "Stara nazwa", incoming.Sku, null, null, null, incoming.Category, null, incoming.Unit, null, null, PriceType.Fixed,
            "1.00", null, "PLN", null, null, null, null!, new AiHintsDto("", "", "", "", "", ""), [], null));
        SyncDiffPreviewDto before = await PreviewAsync(b, envelopeId);
        Assert.Equal((SyncItemAction.Update, 1.00m), before.Products.Where(p => p.Sku == incoming.Sku)
            .Select(p => (p.Action, p.OldSalePriceNet)).Single());

        SyncApplyHistoryItemDto applied = await b.SendAsync<SyncApplyHistoryItemDto>(Post,
            $"/api/sync/inbox/{envelopeId}/apply", new SyncApplySelectionDto());
        Assert.Equal(1, applied.Summary.ProductsUpdated);
        // After the apply, B matches the package, so every product previews as Unchanged.
        Assert.All((await PreviewAsync(b, envelopeId)).Products, p => Assert.Equal(SyncItemAction.Unchanged, p.Action));

        // The untyped call does not check the status; the comparisons below show whether the undo
        // worked.
        await b.SendAsync(Post, $"/api/sync/history/{applied.ApplyId}/undo");
        SyncDiffPreviewDto after = await PreviewAsync(b, envelopeId);
        // Element-by-element equality of the diff records means the undo brought B's data back to
        // its state before the apply.
        Assert.Equal(before.Products, after.Products);
        Assert.Equal(before.Offers, after.Offers);
    }
}
