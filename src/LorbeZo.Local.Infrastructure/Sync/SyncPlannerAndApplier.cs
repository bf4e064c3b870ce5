/*
 * Compares an incoming sync package manifest with the local catalogue, clients and offer files,
 * reports what would happen, applies a chosen subset, and can later reverse an application.
 * AnalyzeAsync and ApplyAsync match items with the same helpers (MatchLocalProduct,
 * MatchLocalClient, ProductChanged, ClientChanged), so an item shown as Unchanged in the preview
 * is also skipped on apply. ApplyAsync writes products, clients, issued numbers, offer costs,
 * offer files and brand files inside one database transaction. After that it builds offers from
 * mobile field drafts, reindexes touched offers, and stores one SyncApplyEntry with its
 * SyncApplyChange rows through a second context. UndoAsync reads those rows back by apply id and
 * reverses them using the JSON or markdown snapshots they hold.
 */
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Clients;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Core.Sync;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Documents;
using LorbeZo.Local.Infrastructure.Sources;
using LorbeZo.Local.Infrastructure.Storage;

namespace LorbeZo.Local.Infrastructure.Sync;

/// <summary>
/// Analizuje paczkę (diff bez zapisu) i wykonuje zatwierdzone pozycje jako <b>pojedynczą,
/// atomową transakcję SQLite</b>. Materiały z wizji lokalnej przekazuje do kolejki
/// źródeł — nigdy nie wysyła ich do AI bezpośrednio.
/// </summary>
public sealed class SyncPlannerAndApplier
{
    /// <summary>
    /// Every operation opens its own context from this factory: ApplyAsync uses one context for the
    /// transaction and a separate one for the apply log, while UndoAsync uses a single context for
    /// everything.
    /// </summary>
    private readonly IDbContextFactory<LorbeZoDbContext> dbFactory;
    private readonly DataPaths paths;
    /// <summary>
    /// Offer markdown lives in folders owned by this repository. Its OfferFolder method and file
    /// and folder name constants decide where apply and undo read and write, and its Find, Create
    /// and Save calls serve lookups and mobile draft offers.
    /// </summary>
    private readonly FileOfferRepository offerRepository;
    /// <summary>
    /// The offer index is refreshed from the stored offer only after each transaction commits,
    /// never from inside one.
    /// </summary>
    private readonly IOfferIndex offerIndex;
    private readonly IOfferNumberGenerator numberGenerator;
    private readonly IBrandStore brandStore;
    private readonly SourceStore sourceStore;
    private readonly SourceJobQueue sourceJobQueue;
    /// <summary>
    /// Every timestamp written here, such as UpdatedAt, AppliedAt, UndoneAt and mobile offer dates,
    /// comes from this provider.
    /// </summary>
    private readonly TimeProvider clock;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and enums are
    /// written as camelCase strings. The same options serialize BeforeJson snapshots in ApplyAsync
    /// and read them back in UndoAsync, so both sides must keep identical settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public SyncPlannerAndApplier(
        IDbContextFactory<LorbeZoDbContext> dbFactory,
        DataPaths paths,
        FileOfferRepository offerRepository,
        IOfferIndex offerIndex,
        IOfferNumberGenerator numberGenerator,
        IBrandStore brandStore,
        SourceStore sourceStore,
        SourceJobQueue sourceJobQueue,
        TimeProvider clock)
    {
        this.dbFactory = dbFactory;
        this.paths = paths;
        this.offerRepository = offerRepository;
        this.offerIndex = offerIndex;
        this.numberGenerator = numberGenerator;
        this.brandStore = brandStore;
        this.sourceStore = sourceStore;
        this.sourceJobQueue = sourceJobQueue;
        this.clock = clock;
    }

    // ---------------------------------------------------------------------------------- analiza

    /// <summary>Zwięzły podgląd zmian: tylko dopasowanie i tryb — .md nawet nie parsujemy do podglądu.</summary>
    public async Task<SyncDiffPreviewDto> AnalyzeAsync(SyncPayloadManifest manifest, CancellationToken ct)
    {
        // The preview never saves, so every query below uses AsNoTracking and one context serves
        // the whole method.
        await using var db = await dbFactory.CreateDbContextAsync(ct);

        // The whole product table, with parameters, is loaded once. Each incoming item is then
        // matched through in-memory dictionaries instead of one query per item.
        var localProducts = await db.Products.AsNoTracking().Include(p => p.Parameters).ToListAsync(ct);
        // Id aliases map an alias id to a local product id and compare case-sensitively. Code
        // aliases compare case-insensitively, the same way SKUs are keyed below.
        var idAliases = await db.ProductIdAliases.AsNoTracking().ToDictionaryAsync(a => a.AliasId, a => a.ProductId, StringComparer.Ordinal, ct);
        var codeAliases = await db.ProductCodeAliases.AsNoTracking().ToDictionaryAsync(a => a.Code, a => a.ProductId,
            StringComparer.OrdinalIgnoreCase, ct);
        var localById = localProducts.ToDictionary(p => p.Id, StringComparer.Ordinal);
        // The SKU lookup skips blank SKUs, trims the rest and ignores case; when several products
        // share a SKU, the first one in the loaded list is kept. Example: local SKUs "AB-1" and "
        // ab-1 " fall into one group, and only the first of the two products is reachable by SKU.
        var localBySku = localProducts.Where(p => !string.IsNullOrWhiteSpace(p.Sku))
            .GroupBy(p => p.Sku.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var productDiffs = new List<SyncProductDiffDto>();
        foreach (var incoming in manifest.Products)
        {
            var local = MatchLocalProduct(incoming, localById, idAliases, codeAliases, localBySku);
            // With no match the item would be created under its own incoming id, so LocalTargetId
            // equals the incoming id.
            if (local is null)
                productDiffs.Add(new SyncProductDiffDto(
                    incoming.Id,
                    LocalTargetId: incoming.Id,
                    incoming.Name,
                    incoming.Sku,
                    incoming.Category,
                    incoming.Unit,
                    SyncItemAction.Create,
                    OldSalePriceNet: null,
                    NewSalePriceNet: incoming.SalePriceNet,
                    OldPurchasePriceNet: null,
                    NewPurchasePriceNet: incoming.PurchasePriceNet));
            else
            {
                var changed = ProductChanged(local, incoming);
                // NewPurchasePriceNet falls back to the local value when the package carries none.
                // This mirrors UpdateProductFromDto, which leaves the purchase price alone in that
                // case. Example: local 80 with incoming null is shown as 80 to 80.
                productDiffs.Add(new SyncProductDiffDto(
                    incoming.Id,
                    LocalTargetId: local.Id,
                    incoming.Name,
                    incoming.Sku,
                    incoming.Category,
                    incoming.Unit,
                    changed ? SyncItemAction.Update : SyncItemAction.Unchanged,
                    local.SalePriceNet,
                    incoming.SalePriceNet,
                    local.PurchasePriceNet,
                    incoming.PurchasePriceNet ?? local.PurchasePriceNet));
            }
        }

        // Clients are loaded with their investments because ClientChanged compares investment ids.
        var localClientsList = await db.Clients.AsNoTracking().Include(c => c.Investments).ToListAsync(ct);
        var localClientById = localClientsList.ToDictionary(c => c.Id, StringComparer.Ordinal);
        // NIP keys keep only letters and digits, upper-cased, so "pl 123-456-78-90" and
        // "PL1234567890" land on the same key. The first client with a given key wins.
        var localByNip = localClientsList.Where(c => !string.IsNullOrWhiteSpace(c.TaxId))
            .GroupBy(c => NormalizeNip(c.TaxId!), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var clientDiffs = new List<SyncClientDiffDto>();
        foreach (var incoming in manifest.Clients)
        {
            var local = MatchLocalClient(incoming, localClientById, localByNip);
            if (local is null)
                clientDiffs.Add(new SyncClientDiffDto(incoming.Id, incoming.Id, incoming.Name, incoming.TaxId,
                    SyncItemAction.Create, incoming.Investments.Count));
            else
            {
                var changed = ClientChanged(local, incoming);
                // The investment count comes from the package side, not from the local client.
                clientDiffs.Add(new SyncClientDiffDto(incoming.Id, local.Id, incoming.Name, incoming.TaxId,
                    changed ? SyncItemAction.Update : SyncItemAction.Unchanged, incoming.Investments.Count));
            }
        }

        var offerDiffs = new List<SyncOfferDiffDto>();
        foreach (var incoming in manifest.Offers)
        {
            // Offers are checked against the files on disk through the repository, with one lookup
            // per incoming offer.
            var local = await offerRepository.FindAsync(incoming.OfferId, ct);
            // There are three outcomes. No local offer gives Create with no local revision. An
            // equal content hash, compared without regard to letter case, gives Unchanged. Any
            // other hash goes to the ancestor check below.
            if (local is null)
                offerDiffs.Add(new SyncOfferDiffDto(incoming.OfferId, incoming.Number, incoming.Title, incoming.CustomerName,
                    null, incoming.Revision, incoming.NetTotal, SyncItemAction.Create, incoming.InternalCosts.Count > 0, incoming.Files.Count));
            else if (string.Equals(local.Version.ContentHash, incoming.ContentHash, StringComparison.OrdinalIgnoreCase))
                offerDiffs.Add(new SyncOfferDiffDto(incoming.OfferId, incoming.Number, incoming.Title, incoming.CustomerName,
                    local.Version.Revision, incoming.Revision, incoming.NetTotal, SyncItemAction.Unchanged, incoming.InternalCosts.Count > 0, incoming.Files.Count));
            else
            {
                // If the local hash is listed in the incoming AncestorHashes, the result is
                // RevisionContinued; otherwise it is Conflict. Example: local hash H2 with
                // incoming ancestors [H1, H2] is continued, but with ancestors [H1] only it is a
                // conflict. ApplyAsync handles both cases the same way: it archives the local file
                // and writes the incoming one.
                var editedLocally = incoming.AncestorHashes.Contains(local.Version.ContentHash,
                    StringComparer.OrdinalIgnoreCase);
                offerDiffs.Add(new SyncOfferDiffDto(incoming.OfferId, incoming.Number, incoming.Title, incoming.CustomerName,
                    local.Version.Revision, incoming.Revision, incoming.NetTotal,
                    editedLocally ? SyncItemAction.RevisionContinued : SyncItemAction.Conflict, incoming.InternalCosts.Count > 0, incoming.Files.Count));
            }
        }

        // Drafts without an offer id get a display id from their 1-based position, so the third
        // draft lacking one appears as "mobile_3"; this id exists only in the preview. Drafts
        // without a customer get a default label.
        var mobileDraftDiffs = manifest.MobileFieldDrafts.Select((d, idx) => new SyncMobileDraftDiffDto(
            d.OfferId ?? $"mobile_{idx + 1}",
            d.Title,
            d.Customer?.Name ?? "Nowy klient z wizji lokalnej",
            d.MeasuredItems.Count,
            d.ReferenceFiles.Count)).ToList();

        // Brand content is not compared; the preview only reports whether the package carries one.
        return new SyncDiffPreviewDto(manifest.EnvelopeId, manifest.PairingId, manifest.SenderDeviceName,
            manifest.CreatedAt, productDiffs, clientDiffs, offerDiffs, mobileDraftDiffs, manifest.Brand is not null);
    }

    // --------------------------------------------------------------------------- zastosowanie

    public async Task<(SyncApplyEntry Entry, SyncPackageSummaryDto Summary)> ApplyAsync(
        SyncPayloadManifest manifest,
        SyncApplySelectionDto? selection,
        Guid pairingId,
        string senderDeviceName,
        bool autoApplied,
        CancellationToken ct)
    {
        // One timestamp is shared by every row and log entry written during this apply.
        var now = clock.GetUtcNow().UtcDateTime;
        // This id groups all SyncApplyChange rows of the run, and UndoAsync later receives it.
        var applyId = Ids.SyncApply();
        var changes = new List<SyncApplyChange>();
        // A null selection or a null id list means take every item of that kind; an empty list
        // means take none. Example: SelectedProductIds = [] skips all products, while clients are
        // still all applied when SelectedClientIds is null.
        var selProducts = selection?.SelectedProductIds is null ? null : selection.SelectedProductIds.ToHashSet(StringComparer.Ordinal);
        var selClients = selection?.SelectedClientIds is null ? null : selection.SelectedClientIds.ToHashSet(StringComparer.Ordinal);
        var selOffers = selection?.SelectedOfferIds is null ? null : selection.SelectedOfferIds.ToHashSet(StringComparer.Ordinal);

        // These counters feed the returned summary and its SummaryJson copy.
        int productsCreated = 0, productsUpdated = 0, clientsCreated = 0, clientsUpdated = 0,
            offersCreated = 0, offersUpdated = 0, mobileDraftsApplied = 0;
        bool brandApplied = false;
        // The same offer id can be added more than once, from a package offer and from a mobile
        // draft; the list is de-duplicated before reindexing.
        var touchedOfferIds = new List<string>();
        // Drafts are only collected inside the transaction; their offers are created after the
        // commit.
        var mobileDrafts = new List<MobileFieldDraftDto>();

        // Katalog, klienci i oferty w jednej transakcji SQLite.
        await using (var db = await dbFactory.CreateDbContextAsync(ct))
        await using (var tx = await db.Database.BeginTransactionAsync(ct))
        {
            // Products are loaded as tracked entities this time, because matched products are
            // modified in place and saved at the end of the transaction.
            var localById = (await db.Products.Include(p => p.Parameters).ToListAsync(ct))
                .ToDictionary(p => p.Id, StringComparer.Ordinal);
            var idAliases = await db.ProductIdAliases.ToDictionaryAsync(a => a.AliasId, a => a.ProductId,
                StringComparer.Ordinal, ct);
            var codeAliases = await db.ProductCodeAliases.ToDictionaryAsync(a => a.Code, a => a.ProductId,
                StringComparer.OrdinalIgnoreCase, ct);
            // The SKU index is built once, from the products present before the loop. Products
            // created below are added to localById but not here, so a later package item can reach
            // them by id but not by SKU.
            var localBySku = localById.Values.Where(p => !string.IsNullOrWhiteSpace(p.Sku))
                .GroupBy(p => p.Sku.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var incoming in manifest.Products)
            {
                // Items left out of the selection are skipped without a change row.
                if (selProducts is not null && !selProducts.Contains(incoming.Id)) continue;
                var local = MatchLocalProduct(incoming, localById, idAliases, codeAliases, localBySku);
                if (local is null)
                {
                    // The new product keeps the incoming id, so the sender's id and the local id
                    // are equal.
                    var product = FromProductDto(incoming, now);
                    db.Products.Add(product);
                    // The search row is written through the same context, so it commits or rolls
                    // back together with the product.
                    await CatalogRepository.UpsertSearchRowAsync(db, product, ct);
                    // Registering the new product lets later package items with the same id match
                    // it as existing, and lets the alias loop accept aliases that point to it.
                    localById[product.Id] = product;
                    // A Created row carries no snapshot; UndoAsync deletes the product and its
                    // search row.
                    changes.Add(new SyncApplyChange { ApplyId = applyId, EntityType = "Product", EntityId = product.Id,
                        Kind = ImportChangeKind.Created, VersionAfter = product.Version });
                    productsCreated++;
                }
                else if (!ProductChanged(local, incoming))
                    { /* bez zmian */ }
                else
                {
                    // The snapshot must be taken before UpdateProductFromDto mutates the tracked
                    // entity. UndoAsync deserializes it back into a ProductSyncDto to restore the
                    // old values.
                    var before = JsonSerializer.Serialize(SyncBundleBuilder.ToProductDto(local), Json);
                    UpdateProductFromDto(local, incoming, now);
                    await CatalogRepository.UpsertSearchRowAsync(db, local, ct);
                    changes.Add(new SyncApplyChange { ApplyId = applyId, EntityType = "Product", EntityId = local.Id,
                        Kind = ImportChangeKind.Updated, VersionAfter = local.Version, BeforeJson = before });
                    productsUpdated++;
                }
            }

            // Aliasy paczki dochodzą po produktach — alias musi wskazywać istniejący lokalny id.
            foreach (var alias in manifest.ProductIdAliases)
            {
                // An alias is added only when its id is not yet known and its target exists
                // locally, including products created just above. Aliases get no change row, so
                // UndoAsync leaves them in place.
                if (!idAliases.ContainsKey(alias.AliasId) && localById.ContainsKey(alias.ProductId))
                {
                    db.ProductIdAliases.Add(new ProductIdAlias { AliasId = alias.AliasId, ProductId = alias.ProductId,
                        CreatedAt = alias.CreatedAt });
                    // Updating the dictionary keeps a repeated alias id later in the same package
                    // from being inserted twice.
                    idAliases[alias.AliasId] = alias.ProductId;
                }
            }

            // Clients are read after products within the same transaction, and they are tracked so
            // that updates are saved.
            var localClientsList = await db.Clients.Include(c => c.Investments).ToListAsync(ct);
            var localClientById = localClientsList.ToDictionary(c => c.Id, StringComparer.Ordinal);
            var localByNip = localClientsList.Where(c => !string.IsNullOrWhiteSpace(c.TaxId))
                .GroupBy(c => NormalizeNip(c.TaxId!), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            foreach (var incoming in manifest.Clients)
            {
                // As with products, an unselected client is skipped without a change row.
                if (selClients is not null && !selClients.Contains(incoming.Id)) continue;
                var local = MatchLocalClient(incoming, localClientById, localByNip);
                if (local is null)
                {
                    var client = FromClientDto(incoming, now);
                    db.Clients.Add(client);
                    // This lets a later package client with the same id match the one just
                    // created.
                    localClientById[client.Id] = client;
                    changes.Add(new SyncApplyChange { ApplyId = applyId, EntityType = "Client", EntityId = client.Id,
                        Kind = ImportChangeKind.Created, VersionAfter = client.Version });
                    clientsCreated++;
                }
                else if (!ClientChanged(local, incoming))
                    { /* bez zmian */ }
                else
                {
                    // ToClientDto includes the investment list, which RestoreClientFromDto needs
                    // in order to drop the investments this update adds.
                    var before = JsonSerializer.Serialize(ToClientDto(local), Json);
                    UpdateClientFromDto(local, incoming, now);
                    changes.Add(new SyncApplyChange { ApplyId = applyId, EntityType = "Client", EntityId = local.Id,
                        Kind = ImportChangeKind.Updated, VersionAfter = local.Version, BeforeJson = before });
                    clientsUpdated++;
                }
            }

            // Numbers already issued are loaded into a set, so each package number is inserted at
            // most once, even if two offers in the package share it.
            var reservedNumbers = await db.IssuedOfferNumbers.Select(n => n.Number).ToListAsync(ct);
            var reserved = reservedNumbers.ToHashSet(StringComparer.Ordinal);

            foreach (var incoming in manifest.Offers)
            {
                if (selOffers is not null && !selOffers.Contains(incoming.OfferId)) continue;
                // Ids that are empty, "." or "..", or that contain path separators or invalid
                // file-name characters, are skipped. The folder below is therefore always a single
                // child of the offers root.
                if (!IsSingleFolderName(incoming.OfferId)) continue;
                var folder = offerRepository.OfferFolder(incoming.OfferId);
                var file = Path.Combine(folder, FileOfferRepository.OfferFileName);
                // Whether the offer markdown file exists decides between create and update; the
                // repository lookup used by AnalyzeAsync plays no part here.
                if (!File.Exists(file))
                {
                    // The assets and exports subfolders are created up front, even when the
                    // package carries no files.
                    Directory.CreateDirectory(Path.Combine(folder, FileOfferRepository.AssetsFolder));
                    Directory.CreateDirectory(Path.Combine(folder, FileOfferRepository.ExportsFolder));
                    // Blobs go to disk before the markdown. The incoming markdown is written
                    // unchanged, keeping its own revision.
                    await WriteOfferBlobsAsync(folder, incoming.Files, manifest.Blobs, ct);
                    await AtomicFile.WriteAllTextAsync(file, incoming.OfferMarkdown, ct);
                    // An issued number is reserved only on this create path; the update path below
                    // adds no number.
                    if (!reserved.Contains(incoming.Number))
                    {
                        db.IssuedOfferNumbers.Add(new IssuedOfferNumber { Number = incoming.Number });
                        reserved.Add(incoming.Number);
                    }
                    await ApplyOfferCostsAsync(db, incoming, ct);
                    touchedOfferIds.Add(incoming.OfferId);
                    // VersionAfter takes the revision the sender declared. BeforeFileMarkdown
                    // stays null, which UndoAsync treats as a signal to delete the whole folder.
                    changes.Add(new SyncApplyChange { ApplyId = applyId, EntityType = "Offer", EntityId = incoming.OfferId,
                        Kind = ImportChangeKind.Created, VersionAfter = incoming.Revision });
                    offersCreated++;
                    continue;
                }

                // The local file is hashed as raw text with SHA-256 and compared with the package
                // hash, ignoring case. A match ends the work for this offer without a change row.
                var localMarkdown = await File.ReadAllTextAsync(file, ct);
                if (string.Equals(AtomicFile.Sha256(localMarkdown), incoming.ContentHash, StringComparison.OrdinalIgnoreCase))
                    continue; // ta sama wersja — bez zmian
                // Parsing gives the local revision, which is used both to name the archived copy
                // and to compute the next revision.
                var localDocument = OfferMarkdownSerializer.Parse(localMarkdown);
                // Lokalna wersja różni się od przychodzącej: odłóż ją do revisions/ ZANIM plik zostanie nadpisany.
                var revisionsFolder = Path.Combine(folder, FileOfferRepository.RevisionsFolder);
                // The local text is archived under revisions with a four-digit name before the
                // live file is replaced, so local revision 7 becomes "0007.md".
                Directory.CreateDirectory(revisionsFolder);
                await AtomicFile.WriteAllTextAsync(
                    Path.Combine(revisionsFolder, $"{localDocument.Metadata.Revision:0000}.md"), localMarkdown, ct);
                var newDocument = OfferMarkdownSerializer.Parse(incoming.OfferMarkdown);
                // The written revision is always above the local one and never below the sender's.
                // Example: local 3 and incoming 2 give 4; local 3 and incoming 6 give 6.
                var appliedRevision = Math.Max(localDocument.Metadata.Revision + 1, newDocument.Metadata.Revision);
                // The record copy changes only the revision. The re-serialized markdown written
                // below therefore differs from the incoming text whenever the revision was raised.
                var continued = newDocument with { Metadata = newDocument.Metadata with { Revision = appliedRevision } };
                var continuedMarkdown = OfferMarkdownSerializer.Serialize(continued);
                await WriteOfferBlobsAsync(folder, incoming.Files, manifest.Blobs, ct);
                await AtomicFile.WriteAllTextAsync(file, continuedMarkdown, ct);
                await ApplyOfferCostsAsync(db, incoming, ct);
                touchedOfferIds.Add(incoming.OfferId);
                // The full previous markdown is kept in the change row so that UndoAsync can write
                // it back.
                changes.Add(new SyncApplyChange { ApplyId = applyId, EntityType = "Offer", EntityId = incoming.OfferId,
                    Kind = ImportChangeKind.Updated, VersionAfter = appliedRevision, BeforeFileMarkdown = localMarkdown });
                offersUpdated++;
            }

            // Marka — ustawienia i zasoby zapisywane razem.
            if (manifest.Brand is not null && (selection?.ApplyBrand ?? true))
            {
                // Brand settings live in a fixed file under BrandRoot. ApplyBrand defaults to true
                // when there is no selection.
                var brandFile = Path.Combine(paths.BrandRoot, "marka.json");
                // Whether a previous file exists decides between Created and Updated, and its text
                // is kept for undo.
                var previous = File.Exists(brandFile) ? await File.ReadAllTextAsync(brandFile, ct) : null;
                Directory.CreateDirectory(paths.BrandRoot);
                // Brand assets pass through the same path check as offer files, so they cannot
                // land outside BrandRoot.
                await WriteOfferBlobsAsync(paths.BrandRoot, manifest.Brand.Assets, manifest.Blobs, ct);
                await AtomicFile.WriteAllTextAsync(brandFile, manifest.Brand.BrandJson, ct);
                // Brand has no version of its own, so VersionAfter is always 1.
                changes.Add(new SyncApplyChange { ApplyId = applyId, EntityType = "Brand", EntityId = "marka",
                    Kind = previous is null ? ImportChangeKind.Created : ImportChangeKind.Updated, VersionAfter = 1, BeforeFileMarkdown = previous });
                brandApplied = true;
            }

            // Drafts are applied unless the selection explicitly turns them off.
            if (selection?.ApplyMobileDrafts ?? true)
                mobileDrafts.AddRange(manifest.MobileFieldDrafts);

            // All tracked inserts and updates, including search rows, issued numbers and offer
            // costs, are saved once and then committed. Leaving the block without the commit
            // disposes the transaction and rolls back the database part. The file writes above go
            // to disk immediately and are not part of the transaction.
            await db.SaveChangesAsync(ct);

            await tx.CommitAsync(ct);
        }

        // Oferty z wizji lokalnej powstają po zatwierdzeniu transakcji.
        foreach (var draft in mobileDrafts)
        {
            // A draft whose offer already existed returns its previous markdown. That makes the
            // change Updated, so undo restores the offer instead of deleting it.
            var (newOfferId, revision, before) = await CreateOfferFromMobileDraftAsync(draft, manifest.Blobs, ct);
            touchedOfferIds.Add(newOfferId);
            changes.Add(new SyncApplyChange { ApplyId = applyId, EntityType = "Offer", EntityId = newOfferId,
                Kind = before is null ? ImportChangeKind.Created : ImportChangeKind.Updated, VersionAfter = revision, BeforeFileMarkdown = before });
            mobileDraftsApplied++;
        }

        // Po commicie transakcji: ponowna indeksacja dotkniętych ofert.
        foreach (var id in touchedOfferIds.Distinct(StringComparer.Ordinal))
        {
            // Each offer is read back from disk, so the index sees the final stored state. Ids
            // that no longer resolve are skipped.
            var stored = await offerRepository.FindAsync(id, ct);
            if (stored is not null) await offerIndex.UpsertAsync(stored, ct);
        }

        var summary = new SyncPackageSummaryDto(productsCreated, productsUpdated, clientsCreated, clientsUpdated,
            offersCreated, offersUpdated, mobileDraftsApplied, brandApplied);
        // The log entry records the sender and whether the apply was automatic. SummaryJson uses
        // the same serializer options as the snapshots.
        var entry = new SyncApplyEntry
        {
            Id = applyId,
            EnvelopeId = manifest.EnvelopeId,
            PairingId = pairingId,
            SenderDeviceName = senderDeviceName,
            AutoApplied = autoApplied,
            SummaryJson = JsonSerializer.Serialize(summary, Json),
            AppliedAt = now,
        };

        // The log is written through a fresh context after the data commit and is not part of that
        // transaction.
        await using (var db = await dbFactory.CreateDbContextAsync(ct))
        {
            db.SyncApplies.Add(entry);
            db.SyncApplyChanges.AddRange(changes);
            // The inbox row is matched by envelope id and marked Applied, with a link to this
            // apply. A package without an inbox row is still logged.
            var inbox = await db.SyncInbox.FirstOrDefaultAsync(x => x.EnvelopeId == manifest.EnvelopeId, ct);
            if (inbox is not null)
            {
                inbox.Status = SyncPackageStatus.Applied;
                inbox.AppliedAt = now;
                inbox.ApplyId = applyId;
            }
            // The paired peer, if found, records the time of this sync.
            var peer = await db.PairedPeers.FirstOrDefaultAsync(p => p.PairingId == pairingId, ct);
            if (peer is not null) peer.LastSyncedAt = now;
            await db.SaveChangesAsync(ct);
        }

        return (entry, summary);
    }

    /// <summary>
    /// Tworzy ofertę roboczą z „Wizji lokalnej" telefonu: pomiary trafiają jako pozycje do weryfikacji,
    /// zdjęcia jako materiały źródłowe przekazane do kolejki.
    /// </summary>
    private async Task<(string OfferId, int Revision, string? BeforeMarkdown)> CreateOfferFromMobileDraftAsync(
        MobileFieldDraftDto draft,
        IReadOnlyDictionary<string, string> blobs,
        CancellationToken ct)
    {
        // markdown zapisuje znacznik czasu z dokładnością do sekund — przycinamy, żeby zapis i odczyt były zgodne.
        var now = clock.GetUtcNow().UtcDateTime;
        // Removing the sub-second ticks makes the value equal to what the markdown stores.
        // Example: 10:15:42.734 becomes 10:15:42.000.
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        // Oferta zaczęta na telefonie ma id nadane TAM — kolejna rewizja tej samej oferty wraca tym
        // samym id i zastępuje dotychczasową zamiast duplikować ją pod cudzym id. Cudze/niestandardowe
        // id nie ma prawa trafić do pliku oferty.
        var offerId = !string.IsNullOrWhiteSpace(draft.OfferId) && draft.OfferId.StartsWith("off_", StringComparison.Ordinal)
                      && IsSingleFolderName(draft.OfferId)
            ? draft.OfferId
            : Ids.Offer();
        // An accepted draft id can point to an offer already on disk; this lookup decides whether
        // the draft replaces that offer or creates a new one.
        var existing = await offerRepository.FindAsync(offerId, ct);
        // An existing offer keeps its number; only a new offer draws one from the generator for
        // today's date.
        var number = existing?.Document.Metadata.Number ?? await numberGenerator.NextAsync(now, ct);
        // The current brand fills the seller snapshot and the template version.
        var brand = await brandStore.GetCurrentAsync(ct);

        // Each measured item becomes a fresh line with a new line id. A missing unit becomes "szt"
        // and a missing price becomes 0; both a missing and a zero price mark the line Individual.
        // Example: price null gives 0 and Individual, while price 12.5 gives Fixed.
        var items = draft.MeasuredItems.Select(m => new OfferItem
        {
            LineId = Ids.Line(),
            ProductId = m.ProductId,
            Kind = m.Kind,
            NameSnapshot = m.Name,
            Quantity = m.Quantity,
            Unit = string.IsNullOrWhiteSpace(m.Unit) ? "szt" : m.Unit,
            UnitPriceNet = m.UnitPriceNet ?? 0m,
            // pomiar bez ceny — pozycja do wyceny przez właściciela
            PriceType = m.UnitPriceNet is null or 0m ? PriceType.Individual : PriceType.Fixed,
            ReviewNote = m.Note ?? "Pomiar z aplikacji mobilnej — do weryfikacji na komputerze.",
        }).ToList();

        var references = new List<SourceMaterial>();
        var materialsToEnqueue = new List<(string MaterialId, int Version)>();
        // Each reference photo is stored under the offer id as version 1 of a new source material.
        foreach (var shot in draft.ReferenceFiles)
        {
            // Files whose hash has no blob in the package are skipped without notice.
            if (!blobs.TryGetValue(shot.Sha256, out var base64)) continue;
            // Convert.FromBase64String throws FormatException on malformed text, and that
            // exception propagates out of ApplyAsync.
            var bytes = Convert.FromBase64String(base64);
            var materialId = SourceMaterials.NewId();
            // GetFileName drops any directory part supplied by the phone, so "a/b/photo.jpg" is
            // stored as "photo.jpg". A blank result falls back to "notatka.jpg".
            var safeName = Path.GetFileName(shot.FileName);
            MemoryStream stream = new(bytes);
            await using (stream)
            {
                // SaveOriginalAsync returns the stored file reference, its hash and its size,
                // which go straight into the first SourceVersion.
                var (file, sha256, size) = await sourceStore.SaveOriginalAsync(offerId, materialId, 1,
                    string.IsNullOrWhiteSpace(safeName) ? "notatka.jpg" : safeName, stream, ct);
                references.Add(new SourceMaterial
                {
                    Id = materialId, Kind = SourceKind.File,
                    Name = string.IsNullOrWhiteSpace(safeName) ? "notatka.jpg" : safeName, AddedAt = now,
                    Versions = [new SourceVersion { Number = 1, File = file, Sha256 = sha256, SizeBytes = size, AddedAt = now }],
                });
                // Queueing waits until the offer has been saved below.
                materialsToEnqueue.Add((materialId, 1));
            }
        }

        // The document is rebuilt entirely from the draft; replacing an existing offer keeps only
        // its id, number and CreatedAt. ValidUntil is 30 days after today. A missing customer
        // becomes an empty PartySnapshot, and the seller's email and phone fall back to the
        // company values.
        var document = new OfferDocument(new OfferMetadata
        {
            Id = offerId,
            Revision = 1,
            Number = number,
            Title = draft.Title,
            OfferType = draft.OfferType,
            Status = OfferStatus.Draft,
            CreatedAt = existing?.Document.Metadata.CreatedAt ?? now,
            UpdatedAt = now,
            ValidUntil = DateOnly.FromDateTime(now).AddDays(30),
            ClientId = draft.ClientId,
            InvestmentId = draft.InvestmentId,
            Customer = draft.Customer ?? new PartySnapshot(),
            Investment = draft.Investment,
            Seller = new SellerSnapshot
            {
                CompanyName = brand.Company.Name, CompanyAddress = brand.Company.Address,
                CompanyTaxId = brand.Company.TaxId, PersonName = brand.Seller.Name,
                PersonRole = brand.Seller.Role, Email = brand.Seller.Email ?? brand.Company.Email,
                Phone = brand.Seller.Phone ?? brand.Company.Phone,
            },
            Brief = draft.Brief,
            References = references,
            Items = items,
            TemplateId = OfferTemplates.For(draft.OfferType).Id,
            TemplateVersion = brand.Version,
        }, OfferTemplates.DefaultBlocks(draft.OfferType));

        // The previous markdown is read only for an existing offer, and it is returned for the
        // undo record.
        var before = existing is null ? null : await File.ReadAllTextAsync(Path.Combine(offerRepository.OfferFolder(offerId), FileOfferRepository.OfferFileName), ct);
        // Replacing an offer passes the version read at the lookup above, together with a new
        // operation id, to SaveAsync.
        var saved = existing is null
            ? await offerRepository.CreateAsync(document, ct)
            : await offerRepository.SaveAsync(document, existing.Version, Ids.Operation(), ct);
        // Each stored photo is handed to the source queue by offer id, material id and version.
        foreach (var (materialId, version) in materialsToEnqueue)
            await sourceJobQueue.EnqueueAsync(offerId, materialId, version, ct);
        // The revision comes from the saved document, not from the literal 1 used while building
        // it.
        return (offerId, saved.Document.Metadata.Revision, before);
    }

    /// <summary>
    /// Cofanie stosowania paczki — odwrotna kolejność, status w sync_inbox = Undone.
    /// </summary>
    public async Task UndoAsync(string applyId, CancellationToken ct)
    {
        // Restored products and clients get this timestamp as UpdatedAt.
        var now = clock.GetUtcNow().UtcDateTime;
        var touchedOfferIds = new List<string>();
        var deletedOfferIds = new List<string>();

        // The undo's database changes run in one transaction; the file deletions and rewrites
        // below take effect immediately.
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // An unknown apply id throws. An apply that was already undone returns without changes, so
        // a second call does nothing.
        var entry = await db.SyncApplies.FirstOrDefaultAsync(a => a.Id == applyId, ct)
                    ?? throw new InvalidOperationException("Nie znaleziono zapisu synchronizacji.");
        if (entry.UndoneAt is not null) return;

        // Rows are processed highest Id first.
        var changes = await db.SyncApplyChanges.Where(c => c.ApplyId == applyId).OrderByDescending(c => c.Id).ToListAsync(ct);
        foreach (var change in changes)
        {
            switch (change.EntityType)
            {
                case "Product":
                    // Each product is loaded with its parameters; a product deleted since the
                    // apply is skipped.
                    var product = await db.Products.Include(p => p.Parameters).FirstOrDefaultAsync(p => p.Id == change.EntityId, ct);
                    if (product is null) continue;
                    // A created product is removed together with its search row, and nothing else
                    // is restored for it.
                    if (change.Kind == ImportChangeKind.Created) { db.Products.Remove(product); await CatalogRepository.DeleteSearchRowAsync(db, product.Id, ct); continue; }
                    if (change.BeforeJson is null) continue;
                    // A snapshot that deserializes to null is skipped.
                    var productSnapshot = JsonSerializer.Deserialize<ProductSyncDto>(change.BeforeJson, Json);
                    if (productSnapshot is null) continue;
                    // Restoring writes back every snapshot field but still increments Version, so
                    // the version keeps rising after an undo.
                    RestoreProductFromDto(product, productSnapshot, now);
                    await CatalogRepository.UpsertSearchRowAsync(db, product, ct);
                    break;
                case "Client":
                    // Clients are loaded with their investments, because restoring removes the
                    // investments the apply added.
                    var client = await db.Clients.Include(c => c.Investments).FirstOrDefaultAsync(c => c.Id == change.EntityId, ct);
                    if (client is null) continue;
                    if (change.Kind == ImportChangeKind.Created) { db.Clients.Remove(client); continue; }
                    if (change.BeforeJson is null) continue;
                    var clientSnapshot = JsonSerializer.Deserialize<ClientSyncDto>(change.BeforeJson, Json);
                    if (clientSnapshot is null) continue;
                    RestoreClientFromDto(client, clientSnapshot, now);
                    break;
                case "Offer":
                    var folder = offerRepository.OfferFolder(change.EntityId);
                    var file = Path.Combine(folder, FileOfferRepository.OfferFileName);
                    // A created offer is undone by deleting its folder recursively, including
                    // attachments and archived revisions, and by removing its index row.
                    if (change.Kind == ImportChangeKind.Created)
                    {
                        // Cofnięcie utworzenia: folder oferty razem z załącznikami oraz wpis w indeksie.
                        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
                        var index = await db.OfferIndex.FirstOrDefaultAsync(o => o.OfferId == change.EntityId, ct);
                        if (index is not null) db.OfferIndex.Remove(index);
                        deletedOfferIds.Add(change.EntityId);
                        break;
                    }
                    // Without a before text there is nothing to restore. Otherwise the old
                    // markdown replaces the current file, and the archived copy under revisions is
                    // left in place.
                    if (change.BeforeFileMarkdown is null) continue;
                    await AtomicFile.WriteAllTextAsync(file, change.BeforeFileMarkdown, ct);
                    touchedOfferIds.Add(change.EntityId);
                    break;
                case "Brand":
                    // A brand file that did not exist before the apply is left as written, and
                    // brand assets are not removed.
                    var brandFile = Path.Combine(paths.BrandRoot, "marka.json");
                    if (change.BeforeFileMarkdown is not null)
                        await AtomicFile.WriteAllTextAsync(brandFile, change.BeforeFileMarkdown, ct);
                    // brak pliku w momencie zapisu — nie usuwamy ustawień użytkownika.
                    break;
            }
        }

        // The entry is marked undone, and the inbox row, if any, is set to Undone in the same
        // transaction as the restored rows.
        entry.UndoneAt = now;
        var inbox = await db.SyncInbox.FirstOrDefaultAsync(x => x.EnvelopeId == entry.EnvelopeId, ct);
        if (inbox is not null) inbox.Status = SyncPackageStatus.Undone;
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // Restored offers are reindexed from disk after the commit. Deleted offers are not
        // reindexed, because their index rows were removed above.
        foreach (var id in touchedOfferIds.Distinct(StringComparer.Ordinal))
        {
            var stored = await offerRepository.FindAsync(id, ct);
            if (stored is not null) await offerIndex.UpsertAsync(stored, ct);
        }
    }

    // ----------------------------------------------------------------------------- pomocnicze

    /// <summary>Zapisuje do folderu pliki przesyłane w paczce (cenowniki, karty, załączniki).
    /// Ścieżki muszą leżeć WEWNĄTRZ folderu — manifest pochodzi z sieci i nie ma prawa celować gdziekolwiek.</summary>
    private static async Task WriteOfferBlobsAsync(
        string rootFolder,
        IReadOnlyList<OfferFileRefDto> files,
        IReadOnlyDictionary<string, string> blobs,
        CancellationToken ct)
    {
        // A trailing separator on the root stops a sibling folder from passing the prefix check.
        // Example: root "...\off_1\" does not prefix "...\off_10\a.pdf".
        var fullRoot = Path.GetFullPath(rootFolder) + Path.DirectorySeparatorChar;
        foreach (var file in files)
        {
            if (!blobs.TryGetValue(file.Sha256, out var base64)) continue;
            // Forward slashes become the platform separator, and GetFullPath resolves "..". A path
            // like "../x.pdf" therefore ends up outside the root and fails the check below.
            var target = Path.GetFullPath(Path.Combine(rootFolder, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
            // Paths outside the root are skipped without notice; the comparison ignores case.
            if (!target.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var bytes = Convert.FromBase64String(base64);
            // An existing file at the target path is overwritten.
            await File.WriteAllBytesAsync(target, bytes, ct);
        }
    }

    /// <summary>
    /// Dopisuje koszty wewnętrzne oferty, których jeszcze nie ma (klucz: rewizja + pozycja).
    /// </summary>
    private static async Task ApplyOfferCostsAsync(LorbeZoDbContext db, OfferSyncDto incoming, CancellationToken ct)
    {
        // A package without internal costs leaves the table untouched.
        if (incoming.InternalCosts.Count == 0) return;
        var existing = await db.OfferCosts.Where(c => c.OfferId == incoming.OfferId)
            .Select(c => new { c.Revision, c.LineId }).ToListAsync(ct);
        // Costs are keyed by revision and line id joined with a colon; for example, revision 3 and
        // line "ln_a" give "3:ln_a". Only rows already in the database count as seen.
        var seen = existing.Select(x => $"{x.Revision}:{x.LineId}").ToHashSet(StringComparer.Ordinal);
        foreach (var cost in incoming.InternalCosts)
        {
            var key = $"{cost.Revision}:{cost.LineId}";
            if (seen.Contains(key)) continue;
            db.OfferCosts.Add(new OfferCostEntry
            {
                OfferId = incoming.OfferId,
                Revision = cost.Revision,
                LineId = cost.LineId,
                UnitCost = cost.UnitCost,
                Source = cost.Source,
                CreatedAt = cost.CreatedAt,
            });
        }
    }

    /// <summary>
    /// Dopasowanie lokalne: 1) id produktu, 2) alias ID, 3) SKU, 4) alias kodu.
    /// Alias wskazujący produkt, którego już nie ma lokalnie, jest pomijany.
    /// </summary>
    private static Product? MatchLocalProduct(
        ProductSyncDto incoming,
        IReadOnlyDictionary<string, Product> byId,
        IReadOnlyDictionary<string, string> idAliases,
        IReadOnlyDictionary<string, string> codeAliases,
        IReadOnlyDictionary<string, Product> bySku)
    {
        // The order matters: a direct id match wins, then an id alias whose target still exists,
        // then the trimmed SKU, then a code alias on that SKU. Example: an unknown id with SKU "
        // AB-1 " matches a local product with SKU "ab-1".
        if (byId.TryGetValue(incoming.Id, out var byLocalId)) return byLocalId;
        if (idAliases.TryGetValue(incoming.Id, out var aliasedId) && byId.TryGetValue(aliasedId, out var byAlias))
            return byAlias;
        if (!string.IsNullOrWhiteSpace(incoming.Sku))
        {
            var key = incoming.Sku.Trim();
            if (bySku.TryGetValue(key, out var bySkuMatch)) return bySkuMatch;
            if (codeAliases.TryGetValue(key, out var codeAliasedId) && byId.TryGetValue(codeAliasedId, out var byCodeAlias))
                return byCodeAlias;
        }
        return null;
    }

    /// <summary>Dopasowanie lokalne: 1) id klienta, 2) NIP (znormalizowany).</summary>
    private static Client? MatchLocalClient(
        ClientSyncDto incoming,
        IReadOnlyDictionary<string, Client> byId,
        IReadOnlyDictionary<string, Client> byNip)
    {
        // Matching tries the id first, then the normalized NIP. A blank incoming tax id skips the
        // second step.
        if (byId.TryGetValue(incoming.Id, out var local)) return local;
        if (!string.IsNullOrWhiteSpace(incoming.TaxId) && byNip.TryGetValue(NormalizeNip(incoming.TaxId), out var byTaxId))
            return byTaxId;
        return null;
    }

    /// <summary>
    /// Only name, sale price, unit and archived flag are compared, plus purchase price, category
    /// and SKU when the package sends them, all case-sensitively. Other fields, such as Ean or
    /// Tags, never trigger an update on their own. SKU is compared untrimmed here, although
    /// matching trimmed it, so " AB-1" matched to "AB-1" counts as changed.
    /// </summary>
    private static bool ProductChanged(Product local, ProductSyncDto incoming) =>
        !(string.Equals(local.Name, incoming.Name, StringComparison.Ordinal)
          && local.SalePriceNet == incoming.SalePriceNet
          && (incoming.PurchasePriceNet is null || local.PurchasePriceNet == incoming.PurchasePriceNet)
          && string.Equals(local.Unit, incoming.Unit, StringComparison.Ordinal)
          && (incoming.Category is null || string.Equals(local.Category, incoming.Category, StringComparison.Ordinal))
          && (incoming.Sku is null || string.Equals(local.Sku, incoming.Sku, StringComparison.Ordinal))
          && local.Archived == incoming.Archived);

    /// <summary>
    /// Null incoming fields count as no change. Investments count as changed only when the package
    /// has an id the local client lacks; extra local investments do not. Notes, ContactPerson, Kind
    /// and Archived are not compared.
    /// </summary>
    private static bool ClientChanged(Client local, ClientSyncDto incoming) =>
        !(string.Equals(local.Name, incoming.Name, StringComparison.Ordinal)
          && (incoming.TaxId is null || string.Equals(local.TaxId, incoming.TaxId, StringComparison.Ordinal))
          && (incoming.Email is null || string.Equals(local.Email, incoming.Email, StringComparison.Ordinal))
          && (incoming.Phone is null || string.Equals(local.Phone, incoming.Phone, StringComparison.Ordinal))
          && (incoming.Address is null || string.Equals(local.Address, incoming.Address, StringComparison.Ordinal))
          && incoming.Investments.All(i => local.Investments.Any(l => l.Id == i.Id)));

    /// <summary>
    /// Builds a new entity under the incoming id. A default CreatedAt becomes now, Version is at
    /// least 1, and parameter Order follows list position, so the third parameter gets Order 2.
    /// Missing AiHints become an empty object.
    /// </summary>
    private static Product FromProductDto(ProductSyncDto d, DateTime now) => new()
    {
        Id = d.Id, Kind = d.Kind, ItemKind = d.ItemKind, Name = d.Name, Sku = d.Sku, Ean = d.Ean,
        Manufacturer = d.Manufacturer, SupplierCode = d.SupplierCode, Category = d.Category, Variant = d.Variant,
        Unit = d.Unit, ClientDescription = d.ClientDescription, Tags = d.Tags, PriceType = d.PriceType,
        SalePriceNet = d.SalePriceNet, PurchasePriceNet = d.PurchasePriceNet, Currency = d.Currency, TaxCode = d.TaxCode,
        PriceDate = d.PriceDate, PriceSource = d.PriceSource,
        Packaging = d.Packaging is null ? null : new ProductPackaging
        {
            PackageUnit = d.Packaging.PackageUnit, ContentPerPackage = d.Packaging.ContentPerPackage,
            ContentUnit = d.Packaging.ContentUnit, RoundUpToPackages = d.Packaging.RoundUpToPackages,
        },
        AiHints = d.AiHints is null ? new ProductAiHints() : new ProductAiHints
        {
            WhenToPropose = d.AiHints.WhenToPropose, WhenNotToPropose = d.AiHints.WhenNotToPropose,
            RequiredCustomerData = d.AiHints.RequiredCustomerData, Excludes = d.AiHints.Excludes,
            RequiredWith = d.AiHints.RequiredWith, InternalNotes = d.AiHints.InternalNotes,
        },
        Parameters = d.Parameters.Select((p, idx) => new ProductParameter { ProductId = d.Id, Name = p.Name, Value = p.Value, Unit = p.Unit, Order = idx }).ToList(),
        Archived = d.Archived,
        ArchivedAt = d.ArchivedAt,
        CreatedAt = d.CreatedAt == default ? now : d.CreatedAt,
        UpdatedAt = now,
        Version = Math.Max(1, d.Version),
    };

    /// <summary>
    /// Kind, ItemKind, Name, Unit, PriceType, SalePriceNet, TaxCode, Archived and ArchivedAt are
    /// always overwritten; other fields keep the local value when the package sends null.
    /// Parameters, SupplierCode, Packaging, AiHints and Currency are not touched, and Version is
    /// bumped by one rather than copied.
    /// </summary>
    private static void UpdateProductFromDto(Product target, ProductSyncDto incoming, DateTime now)
    {
        target.Kind = incoming.Kind;
        target.ItemKind = incoming.ItemKind;
        target.Name = incoming.Name;
        target.Sku = incoming.Sku ?? target.Sku;
        target.Ean = incoming.Ean ?? target.Ean;
        target.Manufacturer = incoming.Manufacturer ?? target.Manufacturer;
        target.Category = incoming.Category ?? target.Category;
        target.Variant = incoming.Variant ?? target.Variant;
        target.Unit = incoming.Unit;
        target.ClientDescription = incoming.ClientDescription ?? target.ClientDescription;
        target.Tags = incoming.Tags ?? target.Tags;
        target.PriceType = incoming.PriceType;
        target.SalePriceNet = incoming.SalePriceNet;
        if (incoming.PurchasePriceNet is not null) target.PurchasePriceNet = incoming.PurchasePriceNet;
        if (incoming.PriceSource is not null)
            target.PriceSource = incoming.PriceSource;
        target.TaxCode = incoming.TaxCode;
        target.PriceDate = incoming.PriceDate ?? target.PriceDate;
        target.Archived = incoming.Archived;
        target.ArchivedAt = incoming.ArchivedAt;
        target.UpdatedAt = now;
        target.Version += 1;
    }

    /// <summary>
    /// Copies every snapshot field back, nulls included, unlike the update, which keeps local
    /// values on null. Fields the update never changes are left alone.
    /// </summary>
    private static void RestoreProductFromDto(Product target, ProductSyncDto before, DateTime now)
    {
        target.Kind = before.Kind;
        target.ItemKind = before.ItemKind;
        target.Name = before.Name;
        target.Sku = before.Sku;
        target.Ean = before.Ean;
        target.Manufacturer = before.Manufacturer;
        target.SupplierCode = before.SupplierCode;
        target.Category = before.Category;
        target.Variant = before.Variant;
        target.Unit = before.Unit;
        target.ClientDescription = before.ClientDescription;
        target.Tags = before.Tags;
        target.PriceType = before.PriceType;
        target.SalePriceNet = before.SalePriceNet;
        target.PurchasePriceNet = before.PurchasePriceNet;
        target.TaxCode = before.TaxCode;
        target.PriceDate = before.PriceDate;
        target.PriceSource = before.PriceSource;
        target.Archived = before.Archived;
        target.ArchivedAt = before.ArchivedAt;
        target.UpdatedAt = now;
        target.Version += 1;
    }

    /// <summary>
    /// Investments are created with the client's id as ClientId and keep their own CreatedAt, or
    /// get now when it is the default.
    /// </summary>
    private static Client FromClientDto(ClientSyncDto d, DateTime now) => new()
    {
        Id = d.Id, Kind = d.Kind, Name = d.Name, ContactPerson = d.ContactPerson, TaxId = d.TaxId, Email = d.Email,
        Phone = d.Phone, Address = d.Address, Notes = d.Notes, Archived = d.Archived,
        CreatedAt = d.CreatedAt == default ? now : d.CreatedAt, UpdatedAt = now, Version = Math.Max(1, d.Version),
        Investments = d.Investments.Select(i => new Investment { Id = i.Id, ClientId = d.Id, Name = i.Name, Address = i.Address, Notes = i.Notes, CreatedAt = i.CreatedAt == default ? now : i.CreatedAt }).ToList(),
    };

    /// <summary>
    /// Builds the client snapshot stored as BeforeJson. It includes investments so that undo knows
    /// which investment ids existed before.
    /// </summary>
    private static ClientSyncDto ToClientDto(Client c) => new() { Id = c.Id, Kind = c.Kind, Name = c.Name,
        ContactPerson = c.ContactPerson, TaxId = c.TaxId, Email = c.Email, Phone = c.Phone, Address = c.Address,
        Notes = c.Notes, Archived = c.Archived, CreatedAt = c.CreatedAt, UpdatedAt = c.UpdatedAt, Version = c.Version,
        Investments = c.Investments.Select(i => new InvestmentSyncDto(i.Id, i.ClientId, i.Name, i.Address, i.Notes, i.CreatedAt)).ToList() };

    /// <summary>
    /// Kind, Name and Archived are always overwritten; contact fields and Notes keep the local
    /// value when the package sends null.
    /// </summary>
    private static void UpdateClientFromDto(Client target, ClientSyncDto incoming, DateTime now)
    {
        target.Kind = incoming.Kind;
        target.Name = incoming.Name;
        target.ContactPerson = incoming.ContactPerson ?? target.ContactPerson;
        target.TaxId = incoming.TaxId ?? target.TaxId;
        target.Email = incoming.Email ?? target.Email;
        target.Phone = incoming.Phone ?? target.Phone;
        target.Address = incoming.Address ?? target.Address;
        if (incoming.Notes is not null) target.Notes = incoming.Notes;
        target.Archived = incoming.Archived;
        target.UpdatedAt = now;
        target.Version += 1;

        // Inwestycje: dopisujemy nowe, istniejące zostawiamy pod ich id.
        var existing = target.Investments.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        // Investments are only ever added. A local investment with the same id keeps its local
        // name, address and notes.
        foreach (var inv in incoming.Investments)
        {
            if (existing.Contains(inv.Id)) continue;
            target.Investments.Add(new Investment { Id = inv.Id, ClientId = target.Id, Name = inv.Name, Address = inv.Address,
                Notes = inv.Notes, CreatedAt = inv.CreatedAt == default ? now : inv.CreatedAt });
        }
    }

    /// <summary>
    /// Fields return to the snapshot values, nulls included. Investments whose ids are not in the
    /// snapshot are removed, which drops those added by UpdateClientFromDto.
    /// </summary>
    private static void RestoreClientFromDto(Client target, ClientSyncDto before, DateTime now)
    {
        target.Kind = before.Kind;
        target.Name = before.Name;
        target.ContactPerson = before.ContactPerson;
        target.TaxId = before.TaxId;
        target.Email = before.Email;
        target.Phone = before.Phone;
        target.Address = before.Address;
        target.Notes = before.Notes;
        target.Archived = before.Archived;
        target.Investments.RemoveAll(i => before.Investments.All(b => b.Id != i.Id));
        target.UpdatedAt = now;
        target.Version += 1;
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so dashes, spaces and dots vanish; for example,
    /// "pl 123.456" becomes "PL123456".
    /// </summary>
    private static string NormalizeNip(string nip)
        => new string(nip.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>Id oferty jest nazwą jednego folderu — bez separatorów ścieżki i bez "." / "..".</summary>
    private static bool IsSingleFolderName(string? id)
        => !string.IsNullOrWhiteSpace(id)
           && id != "." && id != ".."
           && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
           && id.IndexOf('/') < 0 && id.IndexOf('\\') < 0
           && string.Equals(Path.GetFileName(id), id, StringComparison.Ordinal);
}
