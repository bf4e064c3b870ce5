/*
 * Stores per-line unit costs for each offer revision and rebuilds the cost set of a given revision
 * from them. SaveAsync replaces every row of one revision inside a transaction, and GetAsync takes
 * the newest OfferCostSnapshot marker at or before the requested revision as a lower bound, then
 * keeps the newest row per line within that range. Each call creates and disposes its own context
 * from the factory, so the repository holds no state between calls besides the factory and clock.
 */
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core.Pricing;

namespace LorbeZo.Local.Infrastructure.Data;

public sealed class OfferCostRepository : IOfferCostRepository
{
    private readonly IDbContextFactory<LorbeZoDbContext> _factory;
    private readonly TimeProvider _clock;

    public OfferCostRepository(IDbContextFactory<LorbeZoDbContext> factory, TimeProvider clock) =>
        (_factory, _clock) = (factory, clock);

    public async Task<IReadOnlyList<OfferCostLine>> GetAsync(
        string offerId, int revision, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Granicą jest najnowsza migawka na lub przed żądaną rewizją; bez migawki granica to 0.
        var boundary = (await db.OfferCostSnapshots
            .Where(s => s.OfferId == offerId && s.Revision <= revision)
            .Select(s => (int?)s.Revision)
            .MaxAsync(cancellationToken)).GetValueOrDefault();
        // No tracking is needed because the rows are only read and the context is disposed at the
        // end of the call.
        var rows = await db.OfferCosts.AsNoTracking()
            .Where(c => c.OfferId == offerId && c.Revision >= boundary && c.Revision <= revision)
            .ToListAsync(cancellationToken);

        // Na pozycję bierzemy najnowszy zapis z zakresu.
        return rows
            .GroupBy(c => c.LineId, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(c => c.Revision).First())
            .Select(c => new OfferCostLine(c.LineId, c.UnitCost, c.Source))
            .ToList();
    }

    public async Task SaveAsync(
        string offerId, int revision, IReadOnlyList<OfferCostLine> lines, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Zapis zastępuje wcześniejsze wiersze tej samej rewizji.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        // ExecuteDeleteAsync runs at once against the database, outside the change tracker; the
        // open transaction ensures a later failure rolls this delete back too. With an empty lines
        // list, the revision ends up with no rows.
        await db.OfferCosts
            .Where(c => c.OfferId == offerId && c.Revision == revision)
            .ExecuteDeleteAsync(cancellationToken);
        // One timestamp is taken once, so every row saved in this call shares the same CreatedAt.
        var now = _clock.GetUtcNow().UtcDateTime;
        db.OfferCosts.AddRange(lines.Select(l => new OfferCostEntry
        {
            OfferId = offerId,
            Revision = revision,
            LineId = l.LineId,
            UnitCost = l.UnitCost,
            Source = l.Source,
            CreatedAt = now,
        }));
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }
}

/// <summary>
/// Znacznik rewizji oferty, od której obowiązują zapisane koszty.
/// </summary>
public sealed class OfferCostSnapshot
{
    public string OfferId { get; set; } = "";
    public int Revision { get; set; }
}

/// <summary>
/// Oczekujące odtworzenie wcześniejszej rewizji oferty.
/// </summary>
public sealed class PendingOfferRestore
{
    public string OfferId { get; set; } = "";
    public int ExpectedRevision { get; set; }
    public string ExpectedHash { get; set; } = "";
    public string OperationId { get; set; } = "";
    /// <summary>Odtwarzany dokument oferty jako JSON.</summary>
    public string Document { get; set; } = "";
    /// <summary>Koszty odtwarzanej rewizji jako JSON.</summary>
    public string CostsJson { get; set; } = "[]";
}
