/*
 * Finds duplicate products in the catalog, records decisions about them, and merges or un-merges
 * them. Each public method opens its own context from the factory, so calls share no tracked
 * state. They are linked only through stored rows: decision entries keyed by pair, merge entries
 * holding JSON snapshots, and id and code aliases. A scan hides pairs that already have a
 * decision. A merge deletes the source and points its id and codes at the target, and an undo
 * rebuilds both products from the merge entry's snapshots. Merge and undo run in one transaction
 * and check product versions first, so they fail rather than overwrite edits made in between.
 */
namespace LorbeZo.Local.Infrastructure.Catalog;

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Infrastructure.Data;

/// <summary>
/// Duplicate detection on demand and merging: scan the catalog, explicit decisions
/// (no decision = still flagged), and a merge that keeps a snapshot of both products and moves the
/// source's ids and codes to the survivor, plus undo both steps.
/// </summary>
public sealed class DuplicateService
{
    /// <summary>
    /// Web defaults plus enums written as names. The same options write the snapshots in MergeAsync
    /// and read them back in UndoMergeAsync, so any change must still read snapshots that are
    /// already stored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Every method creates a short-lived context from this factory and disposes it before
    /// returning.
    /// </summary>
    private readonly IDbContextFactory<LorbeZoDbContext> factory;
    /// <summary>
    /// Source of every timestamp written here: scan time, decision and merge creation, updates and
    /// undo.
    /// </summary>
    private readonly TimeProvider clock;

    /// <summary>Inject.</summary>
    public DuplicateService(IDbContextFactory<LorbeZoDbContext> factory, TimeProvider clock)
    {
        this.factory = factory;
        this.clock = clock;
    }

    /// <summary>
    /// Scans the catalog for duplicate candidates, dropping pairs that already have a decision
    /// (a <i>different products</i> decision only while both versions are unchanged).
    /// </summary>
    public async Task<DuplicateScan> FindAsync(CancellationToken cancellationToken)
    {
        LorbeZoDbContext db = await this.factory.CreateDbContextAsync(cancellationToken);
        await using (db)
        {
            // Archived products are neither scanned nor counted in the scan total.
            List<Product> products = await db.Products.AsNoTracking()
                .Include(p => p.Parameters)
                .Where(p => !p.Archived)
                .ToListAsync(cancellationToken);
            // Decisions are looked up by the pair's key in IsDecided, which decides whether each
            // candidate is still shown.
            var decisions = await db.DuplicateDecisions.AsNoTracking()
                .ToDictionaryAsync(d => d.PairKey, cancellationToken);
            List<DuplicatePair> pairs = DuplicateFinder.Find(products)
                .Where(pair => !IsDecided(pair))
                .ToList();
            // The scan reports its time, how many non-archived products were checked, and only the
            // pairs that are still undecided.
            return new DuplicateScan(this.clock.GetUtcNow().UtcDateTime, products.Count, pairs);

            bool IsDecided(DuplicatePair pair)
            {
                // No stored decision means the pair is still flagged.
                if (!decisions.TryGetValue(pair.Key, out DuplicateDecisionEntry? decision))
                {
                    return false;
                }

                // A different-products decision only holds for the versions it was made against.
                // For example, a decision at versions (3, 7) stops hiding the pair once A is
                // edited to version 4, because (4, 7) no longer matches.
                if (decision.Decision == DuplicateDecision.DifferentProducts)
                {
                    (int versionA, int versionB) = Versions(pair);
                    return versionA == decision.VersionA && versionB == decision.VersionB;
                }

                // Any other decision, such as same product, hides the pair whatever the current
                // versions are.
                return decision.Decision != DuplicateDecision.DifferentProducts;
            }
        }
    }

    /// <summary>Records an explicit decision for a pair, replacing any previous one.</summary>
    public async Task DecideAsync(
        string aId,
        string bId,
        DuplicateDecision decision,
        CancellationToken cancellationToken)
    {
        LorbeZoDbContext db = await this.factory.CreateDbContextAsync(cancellationToken);
        await using (db)
        {
            // Both ids are loaded in one query; an id with no product is simply absent from the
            // dictionary.
            string[] ids = { aId, bId };
            var key = DuplicatePair.PairKey(aId, bId);
            Dictionary<string, int> versions = await db.Products.AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Version, cancellationToken);
            (string idA, string idB) = string.CompareOrdinal(aId, bId) < 0 ? (aId, bId) : (bId, aId);
            // Versions are stored in ordinal id order, matching Versions() in FindAsync. For ids
            // "b1" and "a9", VersionA is the version of "a9". A missing product gives version 0.
            var versionA = versions.GetValueOrDefault(idA);
            var versionB = versions.GetValueOrDefault(idB);

            // Found by primary key and tracked, so the edits below are saved by SaveChangesAsync.
            DuplicateDecisionEntry? existing = await db.DuplicateDecisions.FindAsync(new object[] { key }, cancellationToken);
            if (existing is null)
            {
                db.DuplicateDecisions.Add(new()
                {
                    PairKey = key,
                    Decision = decision,
                    VersionA = versionA,
                    VersionB = versionB,
                    CreatedAt = this.clock.GetUtcNow().UtcDateTime,
                });
            }
            else
            {
                // Replacing a decision keeps its original CreatedAt, so the history shows it at
                // the time it was first decided.
                existing.Decision = decision;
                existing.VersionA = versionA;
                existing.VersionB = versionB;
            }

            await db.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>Undoes a decision so the pair gets flagged again.</summary>
    public async Task UndoDecisionAsync(string aId, string bId, CancellationToken cancellationToken)
    {
        LorbeZoDbContext db = await this.factory.CreateDbContextAsync(cancellationToken);
        await using (db)
        {
            DuplicateDecisionEntry? existing = await db.DuplicateDecisions
                .FindAsync(new object[] { DuplicatePair.PairKey(aId, bId) }, cancellationToken);
            if (existing is not null)
            {
                // Removing the entry makes the next FindAsync flag the pair again; an unknown pair
                // is a no-op.
                db.DuplicateDecisions.Remove(existing);
                await db.SaveChangesAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Merges the <b>source</b> product into the <b>target</b> one, field by field per the request.
    /// The source's id and code aliases move to the survivor, and a snapshot of both products plus the
    /// moved aliases is stored, so <see cref="UndoMergeAsync"/> restores the source.
    /// </summary>
    public async Task<MergeResult> MergeAsync(MergeRequest request, CancellationToken cancellationToken)
    {
        // Merging a product into itself is refused before any database work.
        if (request.TargetId == request.SourceId)
        {
            throw Invalid("Wybierz dwie różne pozycje.");
        }

        LorbeZoDbContext db = await this.factory.CreateDbContextAsync(cancellationToken);
        await using (db)
        {
            // Everything below runs in one transaction. A throw before CommitAsync disposes it
            // uncommitted, so the catalog is left unchanged.
            IDbContextTransaction tx = await db.Database.BeginTransactionAsync(cancellationToken);
            await using (tx)
            {
                Product target = await db.Products.Include(p => p.Parameters)
                    .FirstOrDefaultAsync(p => p.Id == request.TargetId, cancellationToken)
                    ?? throw new EntityNotFoundException("Nie znaleziono pozycji docelowej.");
                Product source = await db.Products.Include(p => p.Parameters)
                    .FirstOrDefaultAsync(p => p.Id == request.SourceId, cancellationToken)
                    ?? throw new EntityNotFoundException("Nie znaleziono scalanej pozycji.");

                // Optimistic check: the versions the caller compared must still be current, or the
                // merge would apply choices made on stale data.
                if (target.Version != request.TargetVersion || source.Version != request.SourceVersion)
                {
                    throw new ConcurrencyConflictException(
                        "Pozycje zmieniono w międzyczasie. Odśwież porównanie i scal ponownie.");
                }

                // Products with different sales units are never merged.
                if (target.Unit != source.Unit)
                {
                    throw Invalid("Pozycje mają różne jednostki sprzedaży — nie scalamy ich.");
                }

                // Both snapshots are taken before any field is changed, so they hold the pre-merge
                // state for undo.
                Product targetBefore = Snapshot(target);
                Product sourceBefore = Snapshot(source);

                // Apply the per-field winners; start from the target (union fills the gaps).
                if (WinnerIsSource(MergeFields.Name))
                {
                    target.Name = source.Name;
                }
                if (WinnerIsSource(MergeFields.Sku))
                {
                    target.Sku = source.Sku;
                }
                if (WinnerIsSource(MergeFields.Ean))
                {
                    target.Ean = source.Ean;
                }
                if (WinnerIsSource(MergeFields.Manufacturer))
                {
                    target.Manufacturer = source.Manufacturer;
                }
                if (WinnerIsSource(MergeFields.Category))
                {
                    target.Category = source.Category;
                }
                if (WinnerIsSource(MergeFields.Packaging))
                {
                    // The target gets its own packaging object rather than sharing the instance of
                    // the source, which is deleted below.
                    target.Packaging = source.Packaging is { } packaging ? Copy(packaging) : null;
                }
                if (WinnerIsSource(MergeFields.Description))
                {
                    target.ClientDescription = source.ClientDescription;
                }
                if (WinnerIsSource(MergeFields.TaxCode))
                {
                    target.TaxCode = source.TaxCode;
                }
                if (WinnerIsSource(MergeFields.PurchasePrice))
                {
                    target.PurchasePriceNet = source.PurchasePriceNet;
                }

                // The four sale-price fields move as one group, so type, amount, date and source
                // stay consistent.
                if (WinnerIsSource(MergeFields.SalePrice))
                {
                    target.PriceType = source.PriceType;
                    target.SalePriceNet = source.SalePriceNet;
                    target.PriceDate = source.PriceDate;
                    target.PriceSource = source.PriceSource;
                }

                if (WinnerIsSource(MergeFields.Parameters))
                {
                    // The target's parameters are replaced, not combined. The source's are copied
                    // in order and renumbered, so orders 2, 5 and 9 become 0, 1 and 2.
                    db.ProductParameters.RemoveRange(target.Parameters);
                    target.Parameters = source.Parameters.OrderBy(p => p.Order)
                        .Select((p, i) => new ProductParameter
                        {
                            ProductId = target.Id,
                            Name = p.Name,
                            Value = p.Value,
                            Unit = p.Unit,
                            Order = i,
                        })
                        .ToList();
                }

                // Tags and internal notes are always combined whatever the request says. The three
                // hint fields are only filled where the target has none.
                target.Tags = MergeLines(target.Tags, source.Tags);
                target.AiHints.WhenToPropose ??= source.AiHints.WhenToPropose;
                target.AiHints.WhenNotToPropose ??= source.AiHints.WhenNotToPropose;
                target.AiHints.RequiredCustomerData ??= source.AiHints.RequiredCustomerData;
                target.AiHints.InternalNotes = MergeLines(
                    target.AiHints.InternalNotes,
                    source.AiHints.InternalNotes);

                // The bumped version is the caller's TargetVersion plus one. It is stored as
                // TargetVersionAfter, so undo can detect later edits.
                target.UpdatedAt = this.clock.GetUtcNow().UtcDateTime;
                target.Version++;
                // Validation runs after all field changes and before anything is saved.
                ProductRules.Validate(target);

                var mergeId = Core.Ids.Merge();
                // The codes the survivor still carries, trimmed and upper-cased, do not need
                // aliases.
                var kept = new[] { target.Sku, target.SupplierCode, target.Ean }
                    .OfType<string>().Select(c => c.Trim().ToUpperInvariant()).ToHashSet();
                // Codes that no longer belong to a product become aliases. For example, if the
                // target had SKU "ab-1" and the source's "AB-2" wins, "AB-2" is kept and "AB-1"
                // becomes an alias pointing at the target.
                var aliasCodes = new[] { source.Sku, source.SupplierCode, source.Ean, targetBefore.Sku, targetBefore.SupplierCode, targetBefore.Ean }
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(c => c!.Trim().ToUpperInvariant())
                    .Distinct()
                    .Where(c => !kept.Contains(c))
                    .ToList();

                // Existing aliases for the codes that lose their product are replaced by ones created
                // by this merge, so undo can remove exactly what the merge added.
                List<ProductCodeAlias> staleAliases = await db.ProductCodeAliases
                    .Where(a => aliasCodes.Contains(a.Code))
                    .ToListAsync(cancellationToken);
                // Any earlier alias for these codes is dropped, so each code resolves to exactly
                // one alias row.
                db.ProductCodeAliases.RemoveRange(staleAliases);

                // Each new alias carries this merge's id, so UndoMergeAsync can delete exactly
                // these rows.
                foreach (var code in aliasCodes)
                {
                    db.ProductCodeAliases.Add(new()
                    {
                        Code = code,
                        ProductId = target.Id,
                        MergeId = mergeId,
                        CreatedAt = target.UpdatedAt,
                    });
                }

                // Aliases that pointed at the source move to the survivor; they are recorded in the
                // merge entry so undo can move them back.
                List<ProductIdAlias> retargetedIdAliases = await db.ProductIdAliases
                    .Where(a => a.ProductId == source.Id)
                    .ToListAsync(cancellationToken);

                // Id aliases that already pointed at the source, for example from an earlier merge
                // into it, now point at the survivor.
                foreach (ProductIdAlias alias in retargetedIdAliases)
                {
                    alias.ProductId = target.Id;
                }

                // Code aliases the source already owned are moved too and listed in the merge
                // entry.
                List<ProductCodeAlias> retargetedCodeAliases = await db.ProductCodeAliases
                    .Where(a => a.ProductId == source.Id)
                    .ToListAsync(cancellationToken);

                foreach (ProductCodeAlias alias in retargetedCodeAliases)
                {
                    alias.ProductId = target.Id;
                }

                // The source's own id now resolves to the survivor.
                db.ProductIdAliases.Add(new()
                {
                    AliasId = source.Id,
                    ProductId = target.Id,
                    CreatedAt = target.UpdatedAt,
                });

                // The source's parameters are removed explicitly along with the source row itself.
                db.ProductParameters.RemoveRange(source.Parameters);
                db.Products.Remove(source);

                // RetargetedAliasesJson is one list of strings. Code aliases are prefixed "code:"
                // to tell them apart from id aliases, and undo splits them on that prefix.
                db.ProductMerges.Add(new()
                {
                    Id = mergeId,
                    TargetId = target.Id,
                    SourceId = source.Id,
                    SourceName = source.Name,
                    TargetBeforeJson = JsonSerializer.Serialize(targetBefore, Json),
                    SourceJson = JsonSerializer.Serialize(sourceBefore, Json),
                    TargetVersionAfter = target.Version,
                    RetargetedAliasesJson = JsonSerializer.Serialize(
                        retargetedIdAliases.Select(a => a.AliasId)
                            .Concat(retargetedCodeAliases.Select(a => "code:" + a.Code)).ToList(),
                        Json),
                    CreatedAt = target.UpdatedAt,
                });
                // Changes are saved first. The search rows are then updated on the same context,
                // and only then is the transaction committed.
                await db.SaveChangesAsync(cancellationToken);
                await CatalogRepository.DeleteSearchRowAsync(db, source.Id, cancellationToken);
                await CatalogRepository.UpsertSearchRowAsync(db, target, cancellationToken);
                await tx.CommitAsync(cancellationToken);

                // The result reports the new merge id, the updated target, the deleted source id
                // and the codes that became aliases.
                return new MergeResult(mergeId, target, source.Id, aliasCodes);

                // A field missing from the request keeps the target's value.
                bool WinnerIsSource(string field) => request.Fields.TryGetValue(field, out MergeSide side) && side == MergeSide.Source;
            }
        }
    }

    /// <summary>Undoes a merge from its snapshot.</summary>
    public async Task<Product> UndoMergeAsync(string mergeId, CancellationToken cancellationToken)
    {
        LorbeZoDbContext db = await this.factory.CreateDbContextAsync(cancellationToken);
        await using (db)
        {
            IDbContextTransaction tx = await db.Database.BeginTransactionAsync(cancellationToken);
            await using (tx)
            {
                ProductMergeEntry merge = await db.ProductMerges.FirstOrDefaultAsync(m => m.Id == mergeId, cancellationToken)
                    ?? throw new EntityNotFoundException("Nie znaleziono scalenia.");
                // A merge can be undone only once.
                if (merge.UndoneAt is not null)
                {
                    throw new ConcurrencyConflictException("To scalenie zostało już cofnięte.");
                }

                Product target = await db.Products.Include(p => p.Parameters)
                    .FirstOrDefaultAsync(p => p.Id == merge.TargetId, cancellationToken)
                    ?? throw new EntityNotFoundException("Nie znaleziono pozycji docelowej.");
                // Any edit to the target after the merge raises its version, and undo refuses
                // rather than discard that edit.
                if (target.Version != merge.TargetVersionAfter)
                {
                    throw new ConcurrencyConflictException(
                        "Pozycję docelową zmieniono po scaleniu — cofnięcie nadpisałoby te zmiany.");
                }

                var before = JsonSerializer.Deserialize<Product>(merge.TargetBeforeJson, Json)!;
                // The restored target gets a version past the merged one.
                int stampedVersion = target.Version + 1;
                db.ProductParameters.RemoveRange(target.Parameters);
                // SetValues copies only scalar values, including the snapshot's old Version. That
                // is why the version is captured beforehand and reapplied below, and why packaging
                // and hints are assigned separately.
                db.Entry(target).CurrentValues.SetValues(before);
                target.Packaging = before.Packaging;
                target.AiHints = before.AiHints;
                target.Parameters = before.Parameters.Select((p, i) => new ProductParameter
                {
                    ProductId = target.Id,
                    Name = p.Name,
                    Value = p.Value,
                    Unit = p.Unit,
                    Order = i,
                }).ToList();
                // For example, a target at version 4 becomes 5 after the merge and 6 after undo,
                // not 4 again. A later merge request that still carries 4 or 5 is rejected.
                target.Version = stampedVersion;
                target.UpdatedAt = this.clock.GetUtcNow().UtcDateTime;

                // The source is re-created from its snapshot with its original id and version.
                var source = JsonSerializer.Deserialize<Product>(merge.SourceJson, Json)!;
                source.Parameters = source.Parameters.Select((p, i) => new ProductParameter
                {
                    ProductId = source.Id,
                    Name = p.Name,
                    Value = p.Value,
                    Unit = p.Unit,
                    Order = i,
                }).ToList();
                // Parameters are rebuilt with orders 0, 1, 2 and so on, following their order in
                // the snapshot.
                db.Products.Add(source);

                // Drop the id alias and the code aliases the merge created, then move the aliases it
                // retargeted back to the restored source.
                db.ProductIdAliases.RemoveRange(await db.ProductIdAliases.Where(a => a.AliasId == merge.SourceId).ToListAsync(cancellationToken));
                // Only code aliases tagged with this merge's id are removed; aliases that existed
                // before the merge are left alone.
                db.ProductCodeAliases.RemoveRange(await db.ProductCodeAliases.Where(a => a.MergeId == merge.Id).ToListAsync(cancellationToken));

                // A null list is treated as nothing to move back.
                List<string> rebound = JsonSerializer.Deserialize<List<string>>(merge.RetargetedAliasesJson, Json) ?? new();
                var ids = rebound.Where(r => !r.StartsWith("code:", StringComparison.Ordinal)).ToList();
                // r[5..] drops the five-character "code:" prefix.
                var codes = rebound.Where(r => r.StartsWith("code:", StringComparison.Ordinal)).Select(r => r[5..]).ToList();
                foreach (ProductIdAlias alias in await db.ProductIdAliases.Where(a => ids.Contains(a.AliasId)).ToListAsync(cancellationToken))
                {
                    alias.ProductId = source.Id;
                }

                foreach (ProductCodeAlias alias in await db.ProductCodeAliases.Where(a => codes.Contains(a.Code)).ToListAsync(cancellationToken))
                {
                    alias.ProductId = source.Id;
                }

                // The undo time equals the target's new UpdatedAt.
                merge.UndoneAt = target.UpdatedAt;
                await db.SaveChangesAsync(cancellationToken);
                // Both restored products get their search rows written before the commit.
                await CatalogRepository.UpsertSearchRowAsync(db, target, cancellationToken);
                await CatalogRepository.UpsertSearchRowAsync(db, source, cancellationToken);
                await tx.CommitAsync(cancellationToken);
                // The restored target is returned with its new version.
                return target;
            }
        }
    }

    /// <summary>Recent merges and decisions, newest first.</summary>
    public async Task<IReadOnlyList<DuplicateHistoryEntry>> HistoryAsync(int limit, CancellationToken cancellationToken)
    {
        LorbeZoDbContext db = await this.factory.CreateDbContextAsync(cancellationToken);
        await using (db)
        {
            // Each list is capped at limit before combining, which is enough because at most limit
            // entries are returned overall.
            List<ProductMergeEntry> merges = await db.ProductMerges.AsNoTracking()
                .OrderByDescending(m => m.CreatedAt).Take(limit)
                .ToListAsync(cancellationToken);
            List<DuplicateDecisionEntry> decisions = await db.DuplicateDecisions.AsNoTracking()
                .OrderByDescending(d => d.CreatedAt).Take(limit)
                .ToListAsync(cancellationToken);

            // Current names where the products still exist; otherwise the id, or the stored source
            // name for merges.
            var ids = merges.Select(m => m.TargetId)
                .Concat(decisions.SelectMany(d => d.PairKey.Split('|')))
                .Distinct()
                .ToList();
            // Names are found only for products that still exist.
            Dictionary<string, string> names = await db.Products.AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, cancellationToken);

            string NameOf(string id)
            {
                // A product that no longer exists is shown by its id.
                return names.GetValueOrDefault(id, id);
            }

            // Merges show the stored SourceName, since the source row is deleted while the merge
            // stands.
            return merges.Select(m => new DuplicateHistoryEntry(
                    DuplicateHistoryKind.Merge, m.Id, m.TargetId, m.SourceId,
                    NameOf(m.TargetId), m.SourceName, m.CreatedAt, m.UndoneAt))
                .Concat(decisions.Select(d =>
                {
                    // The pair key is expected to split on '|' into exactly two product ids.
                    var parts = d.PairKey.Split('|');
                    return new DuplicateHistoryEntry(
                        d.Decision == DuplicateDecision.SameProduct
                            ? DuplicateHistoryKind.DecidedSame
                            : DuplicateHistoryKind.DecidedDifferent,
                        d.PairKey, parts[0], parts[1], NameOf(parts[0]), NameOf(parts[1]),
                        d.CreatedAt, null);
                }))
                .OrderByDescending(e => e.CreatedAt)
                .Take(limit)
                .ToList();
        }
    }

    /// <summary>
    /// A deep copy made by a JSON round trip with the shared options, so later edits to the entity
    /// do not reach the copy.
    /// </summary>
    private static Product Snapshot(Product p) =>
        JsonSerializer.Deserialize<Product>(JsonSerializer.Serialize(p, Json), Json)!;

    private static ProductPackaging Copy(ProductPackaging p) => new()
    {
        PackageUnit = p.PackageUnit,
        ContentPerPackage = p.ContentPerPackage,
        ContentUnit = p.ContentUnit,
        RoundUpToPackages = p.RoundUpToPackages,
    };

    /// <summary>
    /// Lines are trimmed, blank ones dropped and duplicates removed ignoring case, keeping the
    /// first occurrence. For example, "a\nB" and "b\nc" give "a\nB\nc".
    /// </summary>
    private static string? MergeLines(string? a, string? b)
    {
        List<string> lines = (a ?? string.Empty).Split('\n')
            .Concat((b ?? string.Empty).Split('\n'))
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Nothing left gives null, not an empty string.
        return lines.Count == 0 ? null : string.Join('\n', lines);
    }

    private static (int Low, int High) Versions(DuplicatePair pair)
    {
        // Returns the versions in ordinal id order, the same order DecideAsync stores them in.
        return string.CompareOrdinal(pair.A.Id, pair.B.Id) < 0
            ? (pair.A.Version, pair.B.Version)
            : (pair.B.Version, pair.A.Version);
    }

    private static DomainValidationException Invalid(string message)
    {
        // The message is reported under the "merge" key.
        var errors = new Dictionary<string, string[]>
        {
            ["merge"] = new[] { message },
        };
        return new DomainValidationException(errors);
    }
}
