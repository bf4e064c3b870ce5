/*
 * Records user decisions on requirements in the source state and provides persistence helpers
 * shared by the other methods. Both requirement methods validate against a fresh proposal view,
 * write one state update and return a rebuilt view. ImportLegacyAsync and Confirm change only the
 * stored source state, never the offer document.
 */
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Sources;
using System.Runtime.ExceptionServices;

namespace LorbeZo.Local.Api.Sources;

internal sealed partial class SourceService
{
    /// <summary>
    /// Sets or clears the status of many requirements at once; a null status clears their
    /// decisions.
    /// </summary>
    public async Task<SourceProposalsState> DecideRequirementsAsync(string offerId, IReadOnlyList<string> requirementIds, RequirementStatus? status, CancellationToken cancellationToken)
    {
        // Conflict is rejected for bulk decisions, because it needs a section chosen for each
        // requirement.
        if (status == RequirementStatus.Conflict) throw Invalid(nameof(status), "Konflikt oznacz przy wymaganiu, wskazując sekcję oferty.");
        var current = await ProposalsAsync(offerId, cancellationToken);
        var requirements = requirementIds.Distinct(StringComparer.Ordinal)
            .Select(id => current.View.Requirements.FirstOrDefault(r => r.Id == id) ?? throw new EntityNotFoundException("Nie znaleziono wymagania.")).ToList();
        var now = clock.GetUtcNow().UtcDateTime;
        await store.UpdateStateAsync(offerId, s =>
        {
            foreach (var requirement in requirements)
            {
                if (status.HasValue)
                {
                    // The requirement's own section is kept only if it still exists and is not a
                    // pricing table; otherwise the decision has no section or hash.
                    var block = requirement.BlockId is { } id ? current.Offer.Document.Blocks.FirstOrDefault(b => b.Id == id && !b.IsPricingTable) : null;
                    s.Requirements[requirement.Id] = new RequirementDecision(status.Value, block?.Id, block is null ? null : OfferTextIndex.BlockHash(block), now);
                }
                else s.Requirements.Remove(requirement.Id);
            }
            return s;
        }, cancellationToken);
        return await ProposalsAsync(offerId, cancellationToken);
    }

    /// <summary>Sets or clears the status of one requirement; a given section must be a text section
    /// of the offer, otherwise the requirement's own section is used.</summary>
    public async Task<SourceProposalsState> DecideRequirementAsync(string offerId, string requirementId, RequirementStatus? status, string? blockId, CancellationToken cancellationToken)
    {
        var current = await ProposalsAsync(offerId, cancellationToken);
        var requirement = current.View.Requirements.FirstOrDefault(r => r.Id == requirementId) ?? throw new EntityNotFoundException("Nie znaleziono wymagania.");
        // An explicit section overrides the requirement's own one. Only an explicit section that
        // is missing or a pricing table is an error; a stale own section is dropped quietly.
        var target = blockId ?? requirement.BlockId;
        var block = target is null ? null : current.Offer.Document.Blocks.FirstOrDefault(b => b.Id == target && !b.IsPricingTable);
        if (blockId is not null && block is null) throw Invalid(nameof(blockId), "Wybierz sekcję oferty.");
        await store.UpdateStateAsync(offerId, s =>
        {
            if (status.HasValue)
                s.Requirements[requirementId] = new RequirementDecision(status.Value, block?.Id, block is null ? null : OfferTextIndex.BlockHash(block), clock.GetUtcNow().UtcDateTime);
            else s.Requirements.Remove(requirementId);
            return s;
        }, cancellationToken);
        return await ProposalsAsync(offerId, cancellationToken);
    }

    // ---------------------------------------------------------------- persistence helpers

    /// <summary>Marks the offer's v1 reference (a material whose file has no folder) as imported, once:
    /// it is read and analysed like any other material.</summary>
    private async Task ImportLegacyAsync(StoredOffer stored, CancellationToken cancellationToken)
    {
        // A material whose current file path has no '/' counts as legacy; only ids not yet marked
        // are collected.
        var state = await store.StateAsync(stored.Id, cancellationToken);
        var legacy = stored.Document.Metadata.References
            .Where(m => !m.Current.File.Contains('/', StringComparison.Ordinal) && !state.LegacyImported.Contains(m.Id))
            .Select(m => m.Id).ToList();
        // Returns without writing when there is nothing new.
        if (legacy.Count == 0) return;
        await store.UpdateStateAsync(stored.Id, s =>
        {
            // The ids are checked again inside the updater, so a concurrent import cannot add
            // duplicates.
            s.LegacyImported.AddRange(legacy.Where(id => !s.LegacyImported.Contains(id)));
            return s;
        }, cancellationToken);
    }

    /// <summary>
    /// Marks the application Applied with the saved version's revision and hash; an unknown id
    /// leaves the state unchanged.
    /// </summary>
    private static SourceState Confirm(SourceState state, string applicationId, OfferVersion version)
    {
        var index = state.Applications.FindIndex(a => a.Id == applicationId);
        if (index >= 0) state.Applications[index] = state.Applications[index] with { State = ApplicationState.Applied, RevisionAfter = version.Revision, HashAfter = version.ContentHash };
        return state;
    }

    private sealed record LegacyChecklist(ReferenceChecklist Checklist, Dictionary<string, ChecklistDecision> Decisions, DateTime? AppliedAt);
}
