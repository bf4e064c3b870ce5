/*
 * Restores an older revision of an offer as a new revision and copies that revision's line costs
 * to the new one, in a way that survives interruption. RestoreAsync first records the intended
 * result as a pending row in the database. RecoverCoreAsync then applies that row: it saves the
 * document, rewrites the costs, updates the index and deletes the row. Any step that was already
 * done is recognised and skipped. RecoverAsync replays leftover pending rows, and a per-offer
 * semaphore keeps restores and recoveries of the same offer from overlapping.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Infrastructure.Documents;

namespace LorbeZo.Local.Infrastructure.Data;

public sealed class OfferHistoryService(
    IDbContextFactory<LorbeZoDbContext> factory,
    IOfferRepository repository,
    IOfferIndex index,
    IOfferCostRepository costs,
    TimeProvider clock) : IOfferRecovery
{
    /// <summary>
    /// One semaphore per offer id, compared ordinally. It is created on first use and shared by
    /// RestoreAsync and RecoverAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> gates = new(StringComparer.Ordinal);

    /// <summary>
    /// Reads one stored revision. A missing revision or one at or below zero is reported as not
    /// found, and an unreadable file as a format error.
    /// </summary>
    public async Task<OfferDocument> RevisionAsync(string offerId, int revision, CancellationToken ct)
    {
        if (revision <= 0) throw new EntityNotFoundException("Nie znaleziono wskazanej wersji oferty.");
        OfferDocument document;
        try
        {
            document = await repository.GetRevisionAsync(offerId, revision, ct) ?? throw new EntityNotFoundException("Nie znaleziono wskazanej wersji oferty.");
        }
        catch (IOException) { throw new OfferFormatException("Nie można odczytać pliku tej wersji."); }
        // The stored metadata must name the same offer and revision that were requested.
        if (document.Metadata.Id != offerId || document.Metadata.Revision != revision) throw new OfferFormatException("Metadane wersji nie zgadzają się z wybraną ofertą.");
        return document;
    }

    /// <summary>
    /// The expected version gives optimistic concurrency. The operation id makes a repeated call
    /// return the earlier result instead of restoring twice.
    /// </summary>
    public async Task<StoredOffer> RestoreAsync(string offerId, int revision, OfferVersion expected, string operationId, CancellationToken ct)
    {
        var gate = gates.GetOrAdd(offerId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // Finishes any restore left over from an earlier interrupted call before the current
            // version is read.
            await RecoverCoreAsync(offerId, ct);
            var current = await repository.FindAsync(offerId, ct) ?? throw new OfferNotFoundException(offerId);
            // This operation already succeeded, so the current offer is returned even if its
            // version no longer matches expected.
            if (current.Document.Metadata.LastOperationId == operationId) return current;
            if (current.Version != expected) throw new OfferConflictException(current.Version);
            if (revision == current.Version.Revision) throw new DomainValidationException(new Dictionary<string, string[]> { ["revision"] = ["Ta wersja jest już bieżąca."] });
            var source = await RevisionAsync(offerId, revision, ct);
            var now = clock.GetUtcNow().UtcDateTime;
            // Drops sub-second ticks, so 10:15:30.750 becomes 10:15:30.
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            var metadata = current.Document.Metadata;
            // Takes the content from the old revision but keeps the current identity, status,
            // seller and revision number. It also records which revision the content came from.
            var target = source with
            {
                Metadata = source.Metadata with
                {
                    Id = metadata.Id, Number = metadata.Number, CreatedAt = metadata.CreatedAt, Status = metadata.Status,
                    Archived = metadata.Archived, SentAt = metadata.SentAt, Seller = metadata.Seller,
                    TemplateVersion = metadata.TemplateVersion, Revision = metadata.Revision, UpdatedAt = now,
                    LastOperationId = null, RestoredFromRevision = revision
                }
            };
            // Only costs for lines that still exist in the source revision's items are carried
            // over.
            var ids = source.Metadata.Items.Select(i => i.LineId).ToHashSet(StringComparer.Ordinal);
            var sourceCosts = (await costs.GetAsync(offerId, revision, ct)).Where(c => ids.Contains(c.LineId)).ToList();
            // The pending row is committed on its own, before anything changes, so a crash after
            // this point can be completed by recovery.
            await using (var db = await factory.CreateDbContextAsync(ct))
            {
                db.PendingOfferRestores.Add(new PendingOfferRestore { OfferId = offerId, ExpectedRevision = expected.Revision,
                    ExpectedHash = expected.ContentHash, OperationId = operationId,
                    Document = OfferMarkdownSerializer.Serialize(target),
                    CostsJson = JsonSerializer.Serialize(sourceCosts) });
                await db.SaveChangesAsync(ct);
            }
            await RecoverCoreAsync(offerId, ct);
            var restored = await repository.FindAsync(offerId, ct) ?? throw new OfferNotFoundException(offerId);
            // The recovered revision must carry this operation id; otherwise another change won
            // and its version is reported.
            if (restored.Document.Metadata.LastOperationId != operationId) throw new OfferConflictException(restored.Version);
            return restored;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// With a null id every pending restore is replayed; otherwise only that offer's.
    /// </summary>
    public async Task RecoverAsync(string? offerId, CancellationToken ct)
    {
        List<string> ids;
        await using (var db = await factory.CreateDbContextAsync(ct))
        {
            ids = await db.PendingOfferRestores.Where(p => offerId == null || p.OfferId == offerId).Select(p => p.OfferId).ToListAsync(ct);
        }
        foreach (var id in ids)
        {
            var gate = gates.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct);
            try { await RecoverCoreAsync(id, ct); }
            finally { gate.Release(); }
        }
    }

    /// <summary>
    /// Can be repeated safely: each step checks whether it already happened, so an interrupted run
    /// can be run again.
    /// </summary>
    private async Task RecoverCoreAsync(string offerId, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Looked up by offer id, so each offer has at most one pending restore.
        var pending = await db.PendingOfferRestores.FindAsync([offerId], ct);
        if (pending is null) return;
        var current = await repository.FindAsync(offerId, ct);
        if (current is null) { db.PendingOfferRestores.Remove(pending); await db.SaveChangesAsync(ct); return; }
        var expected = new OfferVersion(pending.ExpectedRevision, pending.ExpectedHash);
        // The save only happens if no one has changed the offer since the restore was queued.
        // After a conflict the newer state is reloaded and examined instead.
        if (current.Version == expected)
        {
            try { current = await repository.SaveAsync(OfferMarkdownSerializer.Parse(pending.Document), expected, pending.OperationId, ct); }
            catch (OfferConflictException)
            {
                current = await repository.FindAsync(offerId, ct) ?? throw new OfferNotFoundException(offerId);
            }
        }
        // The restored revision is always expected + 1. For example, expected 4 means revision 5,
        // taken from current or from history.
        var restored = current.Version.Revision == expected.Revision + 1
            ? current.Document
            : await repository.GetRevisionAsync(offerId, expected.Revision + 1, ct);
        if (restored?.Metadata.LastOperationId == pending.OperationId)
        {
            var revision = expected.Revision + 1;
            var costsToRestore = JsonSerializer.Deserialize<List<OfferCostLine>>(pending.CostsJson)!;
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            // Deleting first lets a rerun replace costs written by an interrupted earlier attempt
            // instead of duplicating them.
            await db.OfferCosts.Where(c => c.OfferId == offerId && c.Revision == revision).ExecuteDeleteAsync(ct);
            if (!await db.OfferCostSnapshots.AnyAsync(s => s.OfferId == offerId && s.Revision == revision, ct))
                db.OfferCostSnapshots.Add(new() { OfferId = offerId, Revision = revision });
            db.OfferCosts.AddRange(costsToRestore.Select(c => new OfferCostEntry { OfferId = offerId, Revision = revision,
                LineId = c.LineId, UnitCost = c.UnitCost, Source = c.Source, CreatedAt = clock.GetUtcNow().UtcDateTime }));
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            await index.UpsertAsync(current, ct);
        }
        // The pending row is removed whether or not the restore took effect, so a lost race is not
        // retried.
        db.PendingOfferRestores.Remove(pending);
        await db.SaveChangesAsync(ct);
    }
}
