/*
 * Keeps offer_index, a queryable summary row per offer taken from the offer repository, in step
 * with that repository. UpsertAsync and RemoveAsync change one row as a single offer changes.
 * RebuildAsync scans every offer and replaces the whole table in one transaction. QueryAsync
 * narrows rows in SQL, matches text in memory and returns summaries newest first. Fill is the one
 * mapping from an offer to a row, shared by upsert and rebuild.
 */
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;

namespace LorbeZo.Local.Infrastructure.Data;

/// <summary>
/// Indeks list ofert w tabeli offer_index. Źródłem prawdy są foldery ofert:
/// indeks można w każdej chwili odbudować z repozytorium.
/// </summary>
public sealed class OfferIndex : IOfferIndex
{
    private readonly IDbContextFactory<LorbeZoDbContext> _factory;

    public OfferIndex(IDbContextFactory<LorbeZoDbContext> factory) => _factory = factory;

    /// <summary>
    /// Inserts or overwrites the row keyed by OfferId, with no version check, so the last call
    /// wins.
    /// </summary>
    public async Task UpsertAsync(StoredOffer offer, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var entry = await db.OfferIndex.FirstOrDefaultAsync(o => o.OfferId == offer.Id, cancellationToken);
        if (entry is null)
        {
            entry = new OfferIndexEntry { OfferId = offer.Id };
            db.OfferIndex.Add(entry);
        }

        Fill(entry, offer);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task RemoveAsync(string offerId, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Deletes in the database without loading the row first. An unknown id deletes nothing and
        // does not throw.
        await db.OfferIndex.Where(o => o.OfferId == offerId).ExecuteDeleteAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<OfferSummary>> QueryAsync(OfferQuery query, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        IQueryable<OfferIndexEntry> rows = db.OfferIndex.AsNoTracking();
        if (!query.IncludeArchived) rows = rows.Where(o => !o.Archived);
        if (query.Status is { } status) rows = rows.Where(o => o.Status == status);
        if (query.OfferType is { } type) rows = rows.Where(o => o.OfferType == type);
        if (!string.IsNullOrWhiteSpace(query.ClientId)) rows = rows.Where(o => o.ClientId == query.ClientId);
        // ChangedSince is inclusive: a row whose UpdatedAt equals since is returned.
        if (query.ChangedSince is { } since) rows = rows.Where(o => o.UpdatedAt >= since);

        // SQLite oddaje daty bez strefy; w indeksie zapisujemy wyłącznie UTC.
        var entries = await rows.ToListAsync(cancellationToken);

        // Wyszukiwanie tekstowe: każde słowo zapytania musi wystąpić w numerze, tytule, kliencie lub inwestycji.
        var tokens = SearchText.Normalize(query.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // With no tokens, the text step is skipped and every SQL-filtered row stays.
        if (tokens.Length > 0)
            entries = entries.Where(o =>
            {
                var haystack = SearchText.Normalize(string.Join(' ',
                    o.Number, o.Title, o.CustomerName, o.InvestmentName, o.InvestmentAddress));
                return tokens.All(t => haystack.Contains(t, StringComparison.Ordinal));
            }).ToList();

        // No limit applies, so all matching rows come back. They are sorted by UpdatedAt in
        // memory, newest first.
        return entries
            .OrderByDescending(o => o.UpdatedAt)
            .Select(o => new OfferSummary(
                o.OfferId, o.Number, o.Title, o.OfferType, o.Status, o.Archived, o.ClientId,
                o.CustomerName, o.InvestmentName, o.InvestmentAddress, o.Currency,
                o.NetTotal, o.GrossTotal, o.ValidUntil, o.Revision,
                DateTime.SpecifyKind(o.CreatedAt, DateTimeKind.Utc), DateTime.SpecifyKind(o.UpdatedAt, DateTimeKind.Utc)))
            .ToList();
    }

    public async Task<OfferIndexRebuildResult> RebuildAsync(IOfferRepository repository, CancellationToken cancellationToken)
    {
        var entries = new List<OfferIndexEntry>();
        var errors = new List<string>();
        // The whole scan finishes before the database is touched. A folder that fails to read is
        // left out of the index and reported as "folder: error".
        await foreach (var scanned in repository.ScanAsync(cancellationToken))
        {
            if (scanned.Offer is { } offer)
            {
                var entry = new OfferIndexEntry { OfferId = offer.Id };
                Fill(entry, offer);
                entries.Add(entry);
            }
            else
            {
                errors.Add($"{scanned.FolderName}: {scanned.Error}");
            }
        }

        // Stary indeks zostaje nietknięty, dopóki nowy nie jest kompletny.
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // The delete runs inside the transaction. If AddRange or the save throws, for example
        // because two scanned offers share an Id, the transaction is disposed uncommitted and the
        // old rows come back.
        await db.OfferIndex.ExecuteDeleteAsync(cancellationToken);
        db.OfferIndex.AddRange(entries);
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // The count covers only the offers written to the index, not the folders reported as
        // errors.
        return new OfferIndexRebuildResult(entries.Count, errors);
    }

    private static void Fill(OfferIndexEntry entry, StoredOffer offer)
    {
        var m = offer.Document.Metadata;
        decimal net = 0, gross = 0;
        try
        {
            // Net and gross totals are computed here from the offer's items, so the index holds
            // them as priced when the row was filled.
            var totals = PricingCalculator.Calculate(m.Items);
            (net, gross) = (totals.Net, totals.Gross);
        }
        catch (PricingException)
        {
            // Oferta z błędną pozycją zostaje na liście, z sumą 0.
        }

        entry.Number = m.Number;
        entry.Title = m.Title;
        entry.OfferType = m.OfferType;
        entry.Status = m.Status;
        entry.Archived = m.Archived;
        // Customer is dereferenced without a null check, while Investment may be null and then
        // leaves both investment columns null.
        entry.CustomerName = m.Customer.Name;
        entry.ClientId = m.ClientId;
        entry.InvestmentName = m.Investment?.Name;
        entry.InvestmentAddress = m.Investment?.Address;
        entry.Currency = m.Currency;
        entry.NetTotal = net;
        entry.GrossTotal = gross;
        entry.ValidUntil = m.ValidUntil;
        // Revision and ContentHash come from offer.Version, not from the metadata.
        entry.Revision = offer.Version.Revision;
        entry.ContentHash = offer.Version.ContentHash;
        entry.CreatedAt = m.CreatedAt;
        entry.UpdatedAt = m.UpdatedAt;
    }
}
