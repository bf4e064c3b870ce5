/*
 * Builds sync payloads from the owner's local database and offer, revision and brand files on
 * disk. BuildManifestAsync reads products, aliases, clients, offer index rows with their markdown,
 * revision hashes, costs and files, plus the brand JSON and its assets. Each part is gated by the
 * scope policy, and all file bytes go into one blob map keyed by lowercase hex SHA-256 with Base64
 * values. The finished manifest passes through SyncPayloadSanitizer. BuildMobileSnapshotAsync
 * calls BuildManifestAsync first, then reuses its clients, products and surviving offer ids,
 * adding per-offer summaries that point at the newest exported PDF.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Clients;
using LorbeZo.Local.Core.Sync;
using LorbeZo.Local.Infrastructure.Data;
namespace LorbeZo.Local.Infrastructure.Sync;

/// <summary>
/// Buduje paczkę z danych właściciela (jego DB + pliki). Używany zarówno do 1:1
/// push/pull, jak i jako fundament snapshotu dla telefonu.
/// </summary>
public sealed class SyncBundleBuilder
{
    /// <summary>
    /// Each build method creates its own short-lived context from this factory and disposes it at
    /// the end of the method, so no context is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<LorbeZoDbContext> _dbFactory;
    private readonly DataPaths _paths;
    /// <summary>
    /// Used here only to resolve an offer's folder on disk and the fixed file and subfolder names
    /// inside it.
    /// </summary>
    private readonly Storage.FileOfferRepository _offerRepository;
    /// <summary>
    /// Supplies the CreatedAt timestamps of manifests and snapshots.
    /// </summary>
    private readonly TimeProvider _clock;

    public SyncBundleBuilder(
        IDbContextFactory<LorbeZoDbContext> dbFactory,
        DataPaths paths,
        Storage.FileOfferRepository offerRepository,
        TimeProvider clock)
    {
        _dbFactory = dbFactory;
        _paths = paths;
        _offerRepository = offerRepository;
        _clock = clock;
    }

    // ------------------------------------------------------------------ manifest + blobs

    public async Task<SyncPayloadManifest> BuildManifestAsync(
        Guid pairingId,
        string senderInstallationId,
        string senderDeviceName,
        DevicePlatform senderPlatform,
        SyncScopePolicyDto scope,
        IReadOnlyList<MobileFieldDraftDto>? mobileFieldDrafts,
        IReadOnlyDictionary<string, string>? extraBlobs,
        CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Blobs are content-addressed: identical files anywhere in the payload share one entry.
        // The caller's extra blobs are copied in first, so a file with the same hash later
        // overwrites the entry with its own Base64 bytes.
        var blobs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (extraBlobs is not null)
            foreach (var kv in extraBlobs) blobs[kv.Key] = kv.Value;

        // ----- Catalog
        var products = new List<ProductSyncDto>();
        var idAliases = new List<ProductIdAliasSyncDto>();
        var codeAliases = new List<ProductCodeAliasSyncDto>();
        // With a None mode the lists stay empty rather than null, so consumers always get
        // collections.
        if (scope.Catalog != CatalogScopeMode.None)
        {
            // Parameters must be loaded here because ToProductDto reads p.Parameters. Ordering by
            // Id keeps product order stable between builds.
            var productsList = await db.Products.AsNoTracking()
                .Include(p => p.Parameters)
                .OrderBy(p => p.Id)
                .ToListAsync(ct);
            products = productsList.Select(ToProductDto).ToList();

            var idAliasList = await db.ProductIdAliases.AsNoTracking().ToListAsync(ct);
            idAliases = idAliasList.Select(a => new ProductIdAliasSyncDto(a.AliasId, a.ProductId, a.CreatedAt)).ToList();

            var codeAliasList = await db.ProductCodeAliases.AsNoTracking().ToListAsync(ct);
            codeAliases = codeAliasList.Select(a => new ProductCodeAliasSyncDto(a.Code, a.ProductId, a.CreatedAt)).ToList();
        }

        // ----- Clients
        var clients = new List<ClientSyncDto>();
        if (scope.Clients != ClientsScopeMode.None)
        {
            // Investments must be included or every client would be sent with an empty investment
            // list.
            var clientsList = await db.Clients.AsNoTracking()
                .Include(c => c.Investments)
                .OrderBy(c => c.Id)
                .ToListAsync(ct);
            clients = clientsList.Select(c => new ClientSyncDto
            {
                Id = c.Id,
                Kind = c.Kind,
                Name = c.Name,
                ContactPerson = c.ContactPerson,
                TaxId = c.TaxId,
                Email = c.Email,
                Phone = c.Phone,
                Address = c.Address,
                Notes = c.Notes,
                Archived = c.Archived,
                CreatedAt = c.CreatedAt,
                UpdatedAt = c.UpdatedAt,
                Version = c.Version,
                Investments = c.Investments.OrderBy(i => i.Id).Select(i => new InvestmentSyncDto(
                    i.Id, i.ClientId, i.Name, i.Address, i.Notes, i.CreatedAt)).ToList()
            }).ToList();
        }

        // ----- Offers (+ plikowe blob'y dla wskazanych plików)
        var offers = new List<OfferSyncDto>();
        if (scope.Offers != OffersScopeMode.None)
        {
            var indexEntries = await db.OfferIndex.AsNoTracking().OrderBy(o => o.OfferId).ToListAsync(ct);
            // Costs are queried only when internal costs are in scope. Otherwise an empty list is
            // grouped into an empty dictionary, so every offer below gets an empty InternalCosts
            // list.
            var costsByOffer = (scope.IncludeOfferInternalCosts
                ? await db.OfferCosts.AsNoTracking().ToListAsync(ct)
                : [])
                .GroupBy(c => c.OfferId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

            foreach (var entry in indexEntries)
            {
                // In AllowedOffers mode a null AllowedOfferIds list excludes every offer. Any
                // other non-None mode includes every index entry.
                if (scope.Offers == OffersScopeMode.AllowedOffers
                    && (scope.AllowedOfferIds is null || !scope.AllowedOfferIds.Contains(entry.OfferId, StringComparer.Ordinal)))
                    continue;

                var folder = _offerRepository.OfferFolder(entry.OfferId);
                var markdownPath = Path.Combine(folder, Storage.FileOfferRepository.OfferFileName);
                // An index row whose markdown file is missing produces no offer at all, and its
                // costs and files are not collected either.
                if (!File.Exists(markdownPath)) continue;
                var markdown = await File.ReadAllTextAsync(markdownPath, ct);
                var contentHash = Storage.AtomicFile.Sha256(markdown);

                // Ancestry: hashe poprzednich rewizji (kontrola konfliktu 1:1).
                var ancestors = await ReadAncestorHashesAsync(folder, ct);

                // Assets + exporty PDF (opcjonalnie) jako blob'y.
                var fileRefs = new List<OfferFileRefDto>();
                // Appends file references to fileRefs and writes the matching bytes straight into
                // the shared blobs map.
                CollectOfferFiles(folder, scope, fileRefs, blobs);

                var costs = costsByOffer.TryGetValue(entry.OfferId, out var offerCosts)
                    ? offerCosts.Select(c => new OfferCostSyncDto(c.Revision, c.LineId,
                        c.UnitCost, c.Source, c.CreatedAt)).ToList()
                    : [];

                offers.Add(new OfferSyncDto
                {
                    OfferId = entry.OfferId,
                    Number = entry.Number,
                    Title = entry.Title,
                    OfferType = entry.OfferType,
                    Status = entry.Status,
                    Archived = entry.Archived,
                    ClientId = entry.ClientId,
                    CustomerName = entry.CustomerName,
                    NetTotal = entry.NetTotal,
                    GrossTotal = entry.GrossTotal,
                    Revision = entry.Revision,
                    ContentHash = contentHash,
                    OfferMarkdown = markdown,
                    AncestorHashes = ancestors,
                    CreatedAt = entry.CreatedAt,
                    UpdatedAt = entry.UpdatedAt,
                    InternalCosts = costs,
                    Files = fileRefs
                });
            }
        }

        // ----- Brand
        BrandSyncDto? brand = null;
        if (scope.SyncBrand)
        {
            var markaPath = Path.Combine(_paths.BrandRoot, "marka.json");
            // If marka.json is missing, brand stays null even when SyncBrand is set, and no brand
            // assets are collected.
            if (File.Exists(markaPath))
            {
                var markaJson = await File.ReadAllTextAsync(markaPath, ct);
                var brandAssets = new List<OfferFileRefDto>();
                if (Directory.Exists(_paths.BrandRoot))
                {
                    foreach (var file in Directory.EnumerateFiles(_paths.BrandRoot, "*", SearchOption.AllDirectories))
                    {
                        // marka.json jest głównym artefaktem, nie assetem.
                        if (string.Equals(Path.GetFileName(file), "marka.json", StringComparison.OrdinalIgnoreCase)) continue;
                        // Paths containing the AtomicFile temp marker are skipped, so temporary
                        // write files are not shipped as assets.
                        if (file.Contains(Storage.AtomicFile.TempMarker, StringComparison.Ordinal)) continue;
                        // The path is made relative to the brand root with forward slashes, e.g.
                        // BrandRoot\logos\a.png becomes "logos/a.png" on any platform.
                        var rel = Path.GetRelativePath(_paths.BrandRoot, file).Replace('\\', '/');
                        var content = await File.ReadAllBytesAsync(file, ct);
                        // The same lowercase hex SHA-256 scheme as offer files, so a brand asset
                        // identical to an offer asset is stored once.
                        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content));
                        blobs[hash] = Convert.ToBase64String(content);
                        brandAssets.Add(new OfferFileRefDto(rel, hash, IsSourceReference: false, IsExportedPdf: false));
                    }
                }
                brand = new BrandSyncDto(markaJson, brandAssets);
            }
        }

        // Every call gets a fresh EnvelopeId and timestamp, even when the content is unchanged.
        var manifest = new SyncPayloadManifest
        {
            EnvelopeId = Core.Ids.SyncEnvelope(),
            PairingId = pairingId,
            SenderInstallationId = senderInstallationId,
            SenderDeviceName = senderDeviceName,
            SenderPlatform = senderPlatform,
            CreatedAt = _clock.GetUtcNow(),
            AppliedScope = scope,
            Products = products,
            ProductIdAliases = idAliases,
            ProductCodeAliases = codeAliases,
            Clients = clients,
            Offers = offers,
            Brand = brand,
            MobileFieldDrafts = mobileFieldDrafts ?? [],
            Blobs = blobs
        };

        // Ostateczne twarde cięcie wg zakresu (na wypadek gdyby któryś producent
        // skleił luźniejsze dane) — wspólne z buildem MobileDownstreamSnapshot.
        return SyncPayloadSanitizer.Sanitize(manifest, scope);
    }

    // ------------------------------------------------------------------ mobile snapshot

    /// <summary>
    /// Snapshot mobilny w sensie celowym: klienci + katalog + oferty + plaski indeks.
    /// PDF ostatniej rewizji (jeśli istnieje) trafia z hashem do mapy blobów.
    /// </summary>
    public async Task<MobileDownstreamSnapshotDto> BuildMobileSnapshotAsync(
        string deviceName, SyncScopePolicyDto scope, CancellationToken ct)
    {
        // The snapshot is not tied to a pairing, so an empty pairing id and the "local"
        // installation id are used, with no drafts or extra blobs. Only the manifest's clients,
        // products and offer ids are read afterwards.
        var manifest = await BuildManifestAsync(Guid.Empty, "local", deviceName,
            DevicePlatform.Unknown, scope, null, null, ct);

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // The index is re-read for fields the manifest lacks, such as InvestmentName, Currency and
        // ValidUntil. Sorting by UpdatedAt descending puts the most recently changed offers first.
        var entries = await db.OfferIndex.AsNoTracking().OrderByDescending(o => o.UpdatedAt).ToListAsync(ct);

        var pdfBlobs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var offerSummaries = new List<MobileOfferSummaryDto>();
        foreach (var entry in entries)
        {
            // Only offers present in the manifest are kept, so scope filtering, skipping of
            // missing markdown and sanitizing all carry over to the summaries.
            if (manifest.Offers.All(o => o.OfferId != entry.OfferId)) continue;
            string? lastPdfHash = null;
            if (scope.IncludeExportedPdfs)
            {
                var exportDir = Path.Combine(_offerRepository.OfferFolder(entry.OfferId), Storage.FileOfferRepository.ExportsFolder);
                if (Directory.Exists(exportDir))
                {
                    // Only top-level .pdf files are considered, and the one with the latest
                    // last-write time wins. For example, with a.pdf written at 10:00 and b.pdf at
                    // 11:00, only b.pdf is hashed and sent.
                    var newestPdf = Directory.EnumerateFiles(exportDir, "*.pdf")
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .FirstOrDefault();
                    if (newestPdf is not null)
                    {
                        var content = await File.ReadAllBytesAsync(newestPdf, ct);
                        lastPdfHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content));
                        // The key equals the summary's lastPdfHash, so the receiver can look up
                        // the PDF bytes. When exports are off or no PDF exists, the hash stays
                        // null and nothing is added.
                        pdfBlobs[lastPdfHash] = Convert.ToBase64String(content);
                    }
                }
            }
            offerSummaries.Add(new MobileOfferSummaryDto(
                entry.OfferId, entry.Number, entry.Title, entry.OfferType, entry.Status,
                entry.ClientId, entry.CustomerName, entry.InvestmentName,
                entry.NetTotal, entry.GrossTotal, entry.Currency, entry.ValidUntil,
                entry.UpdatedAt, lastPdfHash));
        }

        // The snapshot carries its own PDF blob map; the manifest's blob map is not included.
        return new MobileDownstreamSnapshotDto(
            deviceName,
            _clock.GetUtcNow(),
            Clients: manifest.Clients,
            Catalog: manifest.Products,
            Offers: offerSummaries,
            ExportedPdfBlobs: pdfBlobs);
    }

    // ------------------------------------------------------------------ helpers

    public static ProductSyncDto ToProductDto(Product p) => new()
    {
        Id = p.Id,
        Kind = p.Kind,
        ItemKind = p.ItemKind,
        Name = p.Name,
        Sku = p.Sku,
        Ean = p.Ean,
        Manufacturer = p.Manufacturer,
        SupplierCode = p.SupplierCode,
        Category = p.Category,
        Variant = p.Variant,
        Unit = p.Unit,
        ClientDescription = p.ClientDescription,
        Tags = p.Tags,
        Packaging = p.Packaging is null ? null : new ProductPackaging
        {
            PackageUnit = p.Packaging.PackageUnit,
            ContentPerPackage = p.Packaging.ContentPerPackage,
            ContentUnit = p.Packaging.ContentUnit,
            RoundUpToPackages = p.Packaging.RoundUpToPackages
        },
        PriceType = p.PriceType,
        SalePriceNet = p.SalePriceNet,
        PurchasePriceNet = p.PurchasePriceNet,
        Currency = p.Currency,
        TaxCode = p.TaxCode,
        PriceDate = p.PriceDate,
        PriceSource = p.PriceSource,
        AiHints = new ProductAiHints
        {
            WhenToPropose = p.AiHints.WhenToPropose,
            WhenNotToPropose = p.AiHints.WhenNotToPropose,
            RequiredCustomerData = p.AiHints.RequiredCustomerData,
            Excludes = p.AiHints.Excludes,
            RequiredWith = p.AiHints.RequiredWith,
            InternalNotes = p.AiHints.InternalNotes
        },
        Parameters = p.Parameters.OrderBy(x => x.Order)
            .Select(x => new ProductParameterSyncDto(x.Name, x.Value, x.Unit, x.Order)).ToList(),
        Archived = p.Archived,
        ArchivedAt = p.ArchivedAt,
        CreatedAt = p.CreatedAt,
        UpdatedAt = p.UpdatedAt,
        Version = p.Version
    };

    /// <summary>
    /// Hashe wszystkich poprzednich rewizji (<c>revisions/*.md</c>) posortowane wg
    /// nazwy pliku (NNNN.md rośnie monotonicznie - stabilne porzadkowanie).
    /// </summary>
    private static async Task<IReadOnlyList<string>> ReadAncestorHashesAsync(string offerFolder, CancellationToken ct)
    {
        // A missing revisions folder yields an empty list, meaning the offer has no recorded
        // ancestors.
        var revisionsDir = Path.Combine(offerFolder, Storage.FileOfferRepository.RevisionsFolder);
        if (!Directory.Exists(revisionsDir)) return [];
        var hashes = new List<string>();
        // Only .md files are read. For revisions/0001.md and 0002.md the result is [hash of 0001,
        // hash of 0002], hashed the same way as the current ContentHash.
        foreach (var file in Directory.EnumerateFiles(revisionsDir, "*.md").OrderBy(f => f))
        {
            var content = await File.ReadAllTextAsync(file, ct);
            hashes.Add(Storage.AtomicFile.Sha256(content));
        }
        return hashes;
    }

    /// <summary>
    /// Collects offer assets and, if enabled, exported PDFs. Each file is appended as a reference
    /// relative to the offer folder and its bytes are stored in blobs under their SHA-256 hex.
    /// Reads here are synchronous.
    /// </summary>
    private static void CollectOfferFiles(string offerFolder, SyncScopePolicyDto scope,
        List<OfferFileRefDto> files, Dictionary<string, string> blobs)
    {
        var assetsDir = Path.Combine(offerFolder, Storage.FileOfferRepository.AssetsFolder);
        if (Directory.Exists(assetsDir))
        {
            foreach (var file in Directory.EnumerateFiles(assetsDir, "*", SearchOption.AllDirectories))
            {
                if (file.Contains(Storage.AtomicFile.TempMarker, StringComparison.Ordinal)) continue;
                // Paths are relative to the offer folder itself, so asset paths start with the
                // assets folder name and use forward slashes.
                var rel = Path.GetRelativePath(offerFolder, file).Replace('\\', '/');
                // Source references are recognised by the literal prefix "assets/references/"
                // after slash normalisation, ignoring case. They are dropped unless
                // IncludeOfferSourceReferences is set.
                var isReference = rel.StartsWith("assets/references/", StringComparison.OrdinalIgnoreCase);
                if (isReference && !scope.IncludeOfferSourceReferences) continue;
                var content = File.ReadAllBytes(file);
                var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content));
                blobs[hash] = Convert.ToBase64String(content);
                files.Add(new OfferFileRefDto(rel, hash, isReference, IsExportedPdf: false));
            }
        }
        if (scope.IncludeExportedPdfs)
        {
            var exportsDir = Path.Combine(offerFolder, Storage.FileOfferRepository.ExportsFolder);
            if (Directory.Exists(exportsDir))
            {
                // Unlike assets, only .pdf files directly in the exports folder are taken, and
                // every one is included, not just the newest.
                foreach (var file in Directory.EnumerateFiles(exportsDir, "*.pdf", SearchOption.TopDirectoryOnly))
                {
                    var rel = Path.GetRelativePath(offerFolder, file).Replace('\\', '/');
                    var content = File.ReadAllBytes(file);
                    var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content));
                    blobs[hash] = Convert.ToBase64String(content);
                    files.Add(new OfferFileRefDto(rel, hash, IsSourceReference: false, IsExportedPdf: true));
                }
            }
        }
    }
}
