/*
 * Cuts a sync manifest down to what one pairing's scope policy allows, and blanks the fields that
 * policy withholds. Offers are chosen first. Their client IDs then decide which clients survive in
 * Linked mode, and the kept product IDs decide which aliases survive. Blob hashes are collected
 * from kept offer files, brand assets and every mobile field draft, and only blobs matching those
 * hashes are kept. The result is a copy of the input record with the filtered collections swapped
 * in and AppliedScope set to the policy used.
 */
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Core.Sync;

/// <summary>
/// Applies the per-pairing <see cref="SyncScopePolicyDto"/> to a
/// <see cref="SyncPayloadManifest"/> before it leaves the desktop.
///
/// The sanitizer is a pure function: the caller supplies raw rows and
/// the sanitizer drops, blanks, or trims fields per policy.
/// </summary>
public static class SyncPayloadSanitizer
{
    public static SyncPayloadManifest Sanitize(
        SyncPayloadManifest raw,
        SyncScopePolicyDto scope)
    {
        // -- Offers ---------------------------------------------------------
        HashSet<string>? allowedOfferIds = scope.Offers == OffersScopeMode.Selected &&
                                             scope.AllowedOfferIds is { Count: > 0 }
            ? scope.AllowedOfferIds.ToHashSet(StringComparer.Ordinal)
            : null;

        // In Selected mode a missing or empty allow-list gives a null set, and so no offers at all
        // rather than every offer. Unrecognised modes also yield an empty list.
        List<OfferSyncDto> offers = scope.Offers switch
        {
            OffersScopeMode.None => [],
            OffersScopeMode.Selected =>
                allowedOfferIds is null
                    ? []
                    : raw.Offers
                        .Where(o => allowedOfferIds.Contains(o.OfferId))
                        .Select(o => SanitizeOffer(o, scope))
                        .ToList(),
            OffersScopeMode.All =>
                raw.Offers.Select(o => SanitizeOffer(o, scope)).ToList(),
            _ => []
        };

        // This set is built from the offers already chosen, so Linked clients follow the offer
        // scope, and with Offers set to None, Linked mode keeps no clients. Blank client IDs are
        // ignored.
        HashSet<string> linkedClientIds = offers
            .Select(o => o.ClientId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);

        // -- Clients --------------------------------------------------------
        List<ClientSyncDto> clients = scope.Clients switch
        {
            ClientsScopeMode.None => [],
            ClientsScopeMode.Linked =>
                raw.Clients
                    .Where(c => linkedClientIds.Contains(c.Id))
                    .Select(c => SanitizeClient(c, scope))
                    .ToList(),
            ClientsScopeMode.All =>
                raw.Clients.Select(c => SanitizeClient(c, scope)).ToList(),
            _ => []
        };

        // -- Catalog --------------------------------------------------------
        IReadOnlyList<string>? allowedCategories = scope.AllowedCategories;
        // Entries are trimmed and matched without regard to case. A list holding only blank
        // entries gives an empty set, not null, so no product passes the filter below.
        HashSet<string>? allowedCategorySet = allowedCategories is { Count: > 0 }
            ? allowedCategories.Where(c => !string.IsNullOrWhiteSpace(c))
                               .Select(c => c.Trim())
                               .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;

        // When a category filter exists, a product with a null category is always excluded. Only
        // the two Public modes produce any products.
        List<ProductSyncDto> products = scope.Catalog switch
        {
            CatalogScopeMode.PublicFull or CatalogScopeMode.PublicLimited =>
                raw.Products
                    .Where(p => allowedCategorySet is null ||
                                (p.Category is not null && allowedCategorySet.Contains(p.Category.Trim())))
                    .Select(p => SanitizeProduct(p, scope.Catalog))
                    .ToList(),
            _ => []
        };

        HashSet<string> includedProductIds = products
            .Select(p => p.Id)
            .ToHashSet(StringComparer.Ordinal);

        // For any non-None mode other than the two Public ones, the product list is empty, so this
        // filter yields nothing as well.
        List<ProductIdAliasSyncDto> productIdAliases = scope.Catalog == CatalogScopeMode.None
            ? []
            : raw.ProductIdAliases.Where(a => includedProductIds.Contains(a.ProductId)).ToList();

        List<ProductCodeAliasSyncDto> productCodeAliases = scope.Catalog == CatalogScopeMode.None
            ? []
            : raw.ProductCodeAliases.Where(a => includedProductIds.Contains(a.ProductId)).ToList();

        // -- Brand ----------------------------------------------------------
        BrandSyncDto? brand = scope.SyncBrand ? raw.Brand : null;

        // -- Blobs ----------------------------------------------------------
        // Only blobs currently referenced by an included offer / brand asset / saved
        // field draft reference file are kept. Anything else stays on the desktop and
        // is never copied to the mobile mirror.
        HashSet<string> referencedHashes = new(StringComparer.OrdinalIgnoreCase);
        // These are the offers after SanitizeOffer, so files dropped by scope do not keep their
        // blobs alive.
        foreach (OfferSyncDto offer in offers)
        {
            foreach (OfferFileRefDto f in offer.Files)
                referencedHashes.Add(f.Sha256);
        }
        if (brand is not null)
        {
            foreach (OfferFileRefDto asset in brand.Assets)
                referencedHashes.Add(asset.Sha256);
        }
        // Drafts are read from the raw manifest without any scope filter. Their reference files
        // keep blobs regardless of offer scope.
        foreach (MobileFieldDraftDto d in raw.MobileFieldDrafts)
        {
            foreach (MobileReferenceFileDto f in d.ReferenceFiles)
                referencedHashes.Add(f.Sha256);
        }

        // Keys are compared ignoring case, matching the hash set, so hashes written in upper-case
        // and lower-case hex still pair up.
        Dictionary<string, string> blobs = raw.Blobs
            .Where(kv => referencedHashes.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

        // -- Compose sanitized manifest -------------------------------------
        return raw with
        {
            AppliedScope = scope,
            Products = products,
            ProductIdAliases = productIdAliases,
            ProductCodeAliases = productCodeAliases,
            Clients = clients,
            Offers = offers,
            Brand = brand,
            Blobs = blobs
        };
    }

    /// <summary>
    /// PublicFull passes the product through unchanged. PublicLimited, the only other mode that
    /// reaches here, clears the purchase price, supplier code and price source, and resets the AI
    /// hints to a fresh default instance.
    /// </summary>
    private static ProductSyncDto SanitizeProduct(ProductSyncDto product, CatalogScopeMode mode) =>
        mode switch
        {
            CatalogScopeMode.PublicFull => product,
            _ => product with
            {
                PurchasePriceNet = null,
                SupplierCode = null,
                PriceSource = null,
                AiHints = new ProductAiHints()
            }
        };

    private static ClientSyncDto SanitizeClient(ClientSyncDto client, SyncScopePolicyDto scope)
    {
        if (scope.IncludeClientNotes)
            return client;
        // Both the client's notes and each investment's notes are nulled on copies made with
        // `with`. The input record is not modified.
        return client with
        {
            Notes = null,
            Investments = client.Investments
                .Select(i => i with { Notes = null })
                .ToList()
        };
    }

    private static OfferSyncDto SanitizeOffer(OfferSyncDto offer, SyncScopePolicyDto scope)
    {
        // A file flagged both as a source reference and as an exported PDF is kept only when both
        // include flags are set.
        List<OfferFileRefDto> keptFiles = offer.Files
            .Where(f =>
                (!f.IsSourceReference || scope.IncludeOfferSourceReferences) &&
                (!f.IsExportedPdf || scope.IncludeExportedPdfs))
            .ToList();

        // With costs excluded, an empty array is substituted rather than null, so consumers can
        // still enumerate it.
        IReadOnlyList<OfferCostSyncDto> costs = scope.IncludeOfferInternalCosts
            ? offer.InternalCosts
            : Array.Empty<OfferCostSyncDto>();

        return offer with
        {
            InternalCosts = costs,
            Files = keptFiles
        };
    }
}
