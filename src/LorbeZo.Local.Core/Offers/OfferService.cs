/*
 * Creates, reads, changes and copies offers, keeping the offer repository, a search index and a
 * per-revision cost store in step. Every change runs through UpdateAsync, which reads the offer
 * (with recovery first when configured), returns early on a repeated operation id, checks the
 * expected version, then saves and upserts the index with the saved result. Costs are keyed by
 * offer id and the revision the repository returns.
 */
using LorbeZo.Local.Core.Pricing;

namespace LorbeZo.Local.Core.Offers;

public sealed class OfferService
{
    private IOfferRepository _repository;
    private IOfferIndex _index;
    private IOfferNumberGenerator _numbers;
    private IOfferCostRepository _costs;
    private TimeProvider _clock;
    private IOfferRecovery? _recovery;

    public OfferService(
        IOfferRepository repository,
        IOfferIndex index,
        IOfferNumberGenerator numbers,
        IOfferCostRepository costs,
        TimeProvider clock,
        IOfferRecovery? recovery = null)
    {
        _repository = repository;
        _index = index;
        _numbers = numbers;
        _costs = costs;
        _clock = clock;
        _recovery = recovery;
    }

    private DateTime Now()
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        // Drops sub-second ticks, so 10:15:42.750 becomes 10:15:42; every created, updated and
        // sent stamp set here therefore holds whole seconds.
        return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
    }

    public async Task<StoredOffer> CreateDraftAsync(NewOfferInput input, CancellationToken cancellationToken)
    {
        var now = Now();
        var number = await _numbers.NextAsync(now, cancellationToken);
        // ValidUntil counts from the UTC creation day: created on day 100 with ValidityDays 14
        // gives day 114. The template id is fixed by the offer type.
        var metadata = new OfferMetadata
        {
            Id = Ids.Offer(), Number = number, Title = input.Title, OfferType = input.OfferType, Status = OfferStatus.Draft,
            CreatedAt = now, UpdatedAt = now, ValidUntil = DateOnly.FromDateTime(now).AddDays(input.ValidityDays),
            ClientId = input.ClientId, InvestmentId = input.InvestmentId, Customer = input.Customer, Investment = input.Investment, Seller = input.Seller, Brief = input.Brief,
            TemplateId = OfferTemplates.For(input.OfferType).Id, TemplateVersion = input.TemplateVersion
        };
        var stored = await _repository.CreateAsync(new OfferDocument(metadata, OfferTemplates.DefaultBlocks(input.OfferType)), cancellationToken);
        await _index.UpsertAsync(stored, cancellationToken);
        return stored;
    }

    public async Task<StoredOffer> GetAsync(string offerId, CancellationToken cancellationToken)
    {
        // Recovery runs before every lookup, and UpdateAsync and DuplicateAsync read through this
        // method, so they get it too.
        if (_recovery is not null)
            await _recovery.RecoverAsync(offerId, cancellationToken);
        return await _repository.FindAsync(offerId, cancellationToken) ?? throw new OfferNotFoundException(offerId);
    }

    public async Task<StoredOffer> UpdateAsync(string offerId, OfferVersion expected, string operationId, Func<OfferDocument, OfferDocument> change, CancellationToken cancellationToken)
    {
        var current = await GetAsync(offerId, cancellationToken);
        // This check comes before the version check: a repeated call with the same operation id
        // returns the stored offer even though its version has moved past expected.
        if (current.Document.Metadata.LastOperationId == operationId)
            return current; // retried request after a write race
        if (current.Version != expected)
            throw new OfferConflictException(current.Version);

        var changed = change(current.Document);
        if (changed.Metadata.Id != offerId)
            throw new InvalidOperationException("Zmiana nie może podmienić identyfikatora oferty.");
        // Every change gets a fresh UpdatedAt and clears RestoredFromRevision, whatever the
        // delegate set them to.
        var next = changed with { Metadata = changed.Metadata with { UpdatedAt = Now(), RestoredFromRevision = null } };
        var stored = await _repository.SaveAsync(next, expected, operationId, cancellationToken);
        await _index.UpsertAsync(stored, cancellationToken);
        return stored;
    }

    public async Task<StoredOffer> SaveItemsAsync(
        string offerId,
        OfferVersion expected,
        string operationId,
        IReadOnlyList<OfferItem> items,
        IReadOnlyList<OfferCostLine> lineCosts,
        CancellationToken cancellationToken)
    {
        var lineIds = items.Select(i => i.LineId).ToList();
        // Duplicate line ids, compared ordinally, are rejected before anything is written.
        if (lineIds.Count != lineIds.Distinct(StringComparer.Ordinal).Count())
            throw new InvalidOperationException("Identyfikatory pozycji muszą być unikalne.");
        var saved = await UpdateAsync(
            offerId,
            expected,
            operationId,
            d => d with { Metadata = d.Metadata with { Items = items } },
            cancellationToken);
        // Costs are stored under the revision the save returned, and only for lines present in
        // items, so costs of removed lines are dropped.
        await _costs.SaveAsync(offerId, saved.Version.Revision, lineCosts.Where(c => lineIds.Contains(c.LineId)).ToList(), cancellationToken);
        return saved;
    }

    public Task<StoredOffer> ChangeStatusAsync(
        string offerId, OfferVersion expected, string operationId,
        OfferStatus status, SellerSnapshot currentSeller, int currentBrandVersion,
        CancellationToken cancellationToken)
        => UpdateAsync(offerId, expected, operationId, d =>
        {
            var meta = d.Metadata;
            // Moving from a non-issued to an issued status stamps the issue: the current seller
            // replaces the stored one unless its company name is blank, and TemplateVersion takes
            // the brand version. Sent gets a new SentAt; another issued status keeps an existing
            // one. Issued to issued changes only Status.
            if (OfferStatusRules.IsIssued(meta.Status) is false && OfferStatusRules.IsIssued(status))
                meta = meta with
                {
                    // The issue records the seller and look applied to it, not the drafting defaults.
                    Seller = string.IsNullOrWhiteSpace(currentSeller.CompanyName) ? meta.Seller : currentSeller,
                    TemplateVersion = currentBrandVersion,
                    SentAt = status == OfferStatus.Sent ? Now() : meta.SentAt ?? Now()
                };
            else if (OfferStatusRules.IsIssued(status) is false)
                // A draft has been sent and withdrawn before: the SentAt date on it
                // is the old one and the offer is no longer what was shown to the buyer.
                meta = meta with { SentAt = null };
            return d with { Metadata = meta with { Status = status } };
        }, cancellationToken);

    public Task<StoredOffer> SetArchivedAsync(string offerId, OfferVersion expected, string operationId, bool archived, CancellationToken cancellationToken)
        => UpdateAsync(offerId, expected, operationId, d => d with { Metadata = d.Metadata with { Archived = archived } }, cancellationToken);

    public async Task<StoredOffer> DuplicateAsync(string offerId, CancellationToken cancellationToken)
    {
        var source = await GetAsync(offerId, cancellationToken);
        var now = Now();
        var number = await _numbers.NextAsync(now, cancellationToken);
        // The copy starts as an unarchived draft with a new id and number, revision 1 and no
        // operation or restore marker. Validity keeps the source's span: created on day 100, valid
        // until day 130 gives 30 days from the copy's creation.
        var metadata = source.Document.Metadata with
        {
            Id = Ids.Offer(), Number = number, Revision = 1, Status = OfferStatus.Draft, Archived = false,
            CreatedAt = now, UpdatedAt = now, SentAt = null, LastOperationId = null, RestoredFromRevision = null,
            ValidUntil = source.Document.Metadata.ValidUntil is { } until
                ? DateOnly.FromDateTime(now).AddDays(until.DayNumber - DateOnly.FromDateTime(source.Document.Metadata.CreatedAt).DayNumber)
                : null,
            // A copy has its own material register: it must not inherit the source's attachments.
            Title = source.Document.Metadata.Title is { } title ? title + " (kopia)" : null,
            References = [],
        };
        var stored = await _repository.CreateAsync(new OfferDocument(metadata, source.Document.Blocks), cancellationToken);
        // Costs are read at the source's current revision and written under the copy's id and its
        // first stored revision, before the index sees the copy.
        await _costs.SaveAsync(metadata.Id, stored.Version.Revision,
            await _costs.GetAsync(offerId, source.Version.Revision, cancellationToken), cancellationToken);
        await _index.UpsertAsync(stored, cancellationToken);
        return stored;
    }
}
