/*
 * Turns the stored material analyses into proposals for the offer and carries the user's decisions
 * through to the offer document. ProposalsAsync builds the view from the current analyses, the
 * saved decisions and the settled applications; every other method here starts from that view.
 * DecideManyAsync and UndoDecisionsAsync only change the decisions in the source state. ApplyAsync
 * records a pending application, saves a new offer version and then confirms it;
 * ResolvePendingAsync settles any pending record left behind. PreviewAsync runs the same apply
 * step in memory and marks where each proposal lands, and UndoApplicationAsync restores the
 * version an application started from.
 */
using Microsoft.Extensions.Logging;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Endpoints;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Core.Units;
using LorbeZo.Local.Infrastructure.Rendering;

namespace LorbeZo.Local.Api.Sources;

internal sealed partial class SourceService
{
    // ---------------------------------------------------------------- proposals and decisions

    /// <summary>Builds the proposal list from the current analyses of all materials in context, after
    /// importing legacy state and resolving pending applications.</summary>
    public async Task<SourceProposalsState> ProposalsAsync(string offerId, CancellationToken cancellationToken)
    {
        var stored = await offers.GetAsync(offerId, cancellationToken);
        // Legacy import and resolution of pending applications happen before the view is built, so
        // applied proposals show as applied.
        await ImportLegacyAsync(stored, cancellationToken);
        var state = await ResolvePendingAsync(stored, cancellationToken);
        var inputs = new List<SourceMaterialInput>();
        var processing = 0;
        // Jobs are indexed by material id, so each material is looked up against at most one job.
        var jobs = (await queue.ForOfferAsync(offerId, cancellationToken)).ToDictionary(j => j.MaterialId, StringComparer.Ordinal);
        foreach (var material in stored.Document.Metadata.References.Where(m => !m.Excluded))
        {
            var analysis = await CurrentAnalysisAsync(offerId, material, cancellationToken);
            var job = jobs.GetValueOrDefault(material.Id);
            // Counts materials whose job is still running or waiting for confirmation, including
            // those with no current analysis yet.
            if (job is not null && (job.IsActive || job.State == SourceJobState.NeedsConfirmation)) processing++;
            // A material without a current analysis adds no proposals.
            if (analysis is null) continue;
            // The effective reading is looked up for the current version and passed as text,
            // possibly null.
            var reading = await store.EffectiveReadingAsync(offerId, material.Id, material.Current.Number, cancellationToken);
            inputs.Add(new SourceMaterialInput(material, material.Current, reading?.Text, analysis));
        }
        var view = SourceProposalBuilder.Build(stored.Document, inputs, state, clock.GetUtcNow().UtcDateTime);
        return new SourceProposalsState(stored, view, state, stored.Document.Metadata.References, processing);
    }

    public Task<SourceProposalsState> DecideAsync(string offerId, string proposalId, ProposalDecision decision, CancellationToken cancellationToken)
        => DecideManyAsync(offerId, [(proposalId, decision)], cancellationToken);

    public async Task<SourceProposalsState> DecideManyAsync(string offerId, IReadOnlyList<(string ProposalId, ProposalDecision Decision)> decisions, CancellationToken cancellationToken)
    {
        // All decisions are validated against this one snapshot of the proposals.
        var current = await ProposalsAsync(offerId, cancellationToken);
        var validation = new ValidationErrors();
        var accepted = new Dictionary<string, ProposalDecision>(StringComparer.Ordinal);
        var now = clock.GetUtcNow().UtcDateTime;
        foreach (var (proposalId, decision) in decisions)
        {
            var proposal = current.View.Proposals.FirstOrDefault(p => p.Id == proposalId)
                ?? throw new EntityNotFoundException("Nie znaleziono propozycji.");
            // An applied proposal is no longer decided here; its content is changed in the offer
            // itself.
            if (proposal.AppliedIn is not null) throw new ConcurrencyConflictException("Ta propozycja jest już w ofercie — zmieniaj ją w pozycjach i treści.");
            // Only statuses at or above Ok, accepted or skipped, count as a decision.
            validation.AddIf(decision.Status < ChecklistStatus.Ok, "status", "Zaakceptuj albo odrzuć propozycję.");
            string? unit = null;
            // A unit is allowed only for row proposals and must parse in UnitCatalog; the stored
            // value is the catalog's code, or null when parsing failed.
            if (decision.Unit is { } enteredUnit)
            {
                validation.AddIf(proposal.Item.Line is null, "unit", "Jednostkę zmieniasz tylko w pozycji.");
                validation.AddIf(!UnitCatalog.TryParse(enteredUnit, out var definition), "unit", "Wybierz jednostkę z listy.");
                unit = definition?.Code;
            }
            validation.AddIf(decision.Quantity.HasValue && proposal.Item.Line is null, "quantity", "Ilość zmieniasz tylko w pozycji.");
            // A null quantity passes; a given quantity must lie in (0, 1,000,000,000].
            validation.AddIf(decision.Quantity is <= 0m, "quantity", "Ilość musi być większa od zera.");
            validation.AddIf(decision.Quantity is > 1_000_000_000m, "quantity", "Ilość jest zbyt duża.");
            if (decision.Name is not null)
            {
                validation.AddIf(proposal.Item.Line is null, "name", "Nazwę zmieniasz tylko w pozycji.");
                validation.AddIf(string.IsNullOrWhiteSpace(decision.Name) || decision.Name.Length > 300, "name", "Podaj nazwę pozycji (do 300 znaków).");
            }
            // A replacement value is allowed only for field proposals without a row. The VAT rate
            // is excluded, and the trimmed length limit is 1 to 4000 characters.
            if (decision.Value is not null)
            {
                // Only scope-field proposals take a replacement text value.
                validation.AddIf(proposal.Item.Line is not null || proposal.Item.Apply is null, "value", "Tę propozycję poprawiasz w polach pozycji.");
                validation.AddIf(proposal.Item.Apply == "taxCode", "value", "Stawkę VAT zmienisz w pozycjach oferty.");
                validation.AddIf(string.IsNullOrWhiteSpace(decision.Value) || decision.Value.Length > 4000, "value", "Wpisz poprawioną treść (do 4000 znaków).");
            }
            // A fixable row proposal accepted without a fix: a missing unit or quantity needs a
            // value to land in the offer.
            if (decision.Status == ChecklistStatus.Ok && proposal.Item.Fix != ChecklistFix.None
                && proposal.Item.Line is { } sourceRow)
            {
                // The entered unit or quantity is used, falling back to the source row's. Example:
                // a Unit fix with no unit entered and none in the row makes acceptance fail.
                validation.AddIf(proposal.Item.Fix == ChecklistFix.Unit && (unit ?? sourceRow.Unit) is null, "unit", "Wybierz jednostkę, aby zaakceptować pozycję.");
                validation.AddIf(proposal.Item.Fix == ChecklistFix.Quantity && (decision.Quantity ?? sourceRow.Quantity) is null, "quantity", "Wpisz ilość, aby zaakceptować pozycję.");
            }
            // Stored with the canonical unit code, trimmed name and value, and the same timestamp
            // for every decision in the call.
            accepted[proposalId] = decision with { Unit = unit, Name = decision.Name?.Trim(), Value = decision.Value?.Trim(), DecidedAt = now };
        }
        // Errors from every decision are collected and thrown together before anything is written,
        // so one invalid decision blocks the whole batch.
        validation.ThrowIfAny();
        // An accepted scope-field value rejects the proposals it conflicts with, unless they were
        // decided in the same call.
        foreach (var (proposalId, decision) in accepted.ToList())
        {
            // First cannot fail here, because every id was found during validation.
            var proposal = current.View.Proposals.First(p => p.Id == proposalId);
            // Iterates over a copy, so the Skip entries added for conflicting proposals are not
            // themselves expanded.
            if (decision.Status == ChecklistStatus.Ok && proposal.Kind == ProposalKind.Field)
                foreach (var other in proposal.ConflictsWith.Where(id => !accepted.ContainsKey(id)))
                    accepted[other] = new ProposalDecision(ChecklistStatus.Skip, null, null, null, null, now);
        }
        // One state update writes all decisions, replacing earlier decisions for the same ids.
        await store.UpdateStateAsync(offerId, s =>
        {
            foreach (var (proposalId, decision) in accepted) s.Decisions[proposalId] = decision;
            return s;
        }, cancellationToken);
        return await ProposalsAsync(offerId, cancellationToken);
    }

    public Task<SourceProposalsState> UndoDecisionAsync(string offerId, string proposalId, CancellationToken cancellationToken)
        => UndoDecisionsAsync(offerId, [proposalId], cancellationToken);

    public async Task<SourceProposalsState> UndoDecisionsAsync(string offerId, IReadOnlyList<string> proposalIds, CancellationToken cancellationToken)
    {
        // Every id must exist, or the call fails; applied proposals are silently left out of the
        // undo.
        var current = await ProposalsAsync(offerId, cancellationToken);
        // Applied proposals are left alone by a bare undo.
        var undo = proposalIds.Distinct(StringComparer.Ordinal)
            .Select(id => current.View.Proposals.FirstOrDefault(p => p.Id == id) ?? throw new EntityNotFoundException("Nie znaleziono propozycji."))
            .Where(p => p.AppliedIn is null).Select(p => p.Id).ToList();
        // The state is written only when there is something to remove.
        if (undo.Count > 0) await store.UpdateStateAsync(offerId, s =>
        {
            foreach (var id in undo) s.Decisions.Remove(id);
            return s;
        }, cancellationToken);
        return await ProposalsAsync(offerId, cancellationToken);
    }

    /// <summary>Applies accepted proposals to the offer as one new version, records the application
    /// and appends new cost lines. Different accepted values of one single-value field are rejected.</summary>
    public async Task<StoredOffer> ApplyAsync(string offerId, OfferVersion expected, string operationId, bool requireResolved, CancellationToken cancellationToken)
    {
        var current = await ProposalsAsync(offerId, cancellationToken);
        // A replay of an operation already saved returns the offer unchanged, before any version
        // or open-item checks.
        if (current.Offer.Document.Metadata.LastOperationId == operationId) return current.Offer;
        if (current.Offer.Version != expected) throw new OfferConflictException(current.Offer.Version);
        if (requireResolved && current.View.Open > 0)
        {
            var open = current.View.Open;
            // The message uses the singular form when exactly one item is open and the plural form
            // otherwise.
            throw Invalid("proposals", $"Uzupełnij lub pomiń {open} {(open == 1 ? "pole" : "pola")} checklisty.");
        }
        var selected = current.View.ToApply.ToList();
        // An accepted value conflicting with another accepted proposal of the same single-value
        // field is rejected explicitly, not applied in arbitrary order.
        var clash = selected.Where(p => p.Kind == ProposalKind.Field && SourceProposalBuilder.SingleValueFields.Contains(p.Item.Apply))
            .GroupBy(p => p.Item.Apply, StringComparer.Ordinal).FirstOrDefault(g => g.Select(p => SourceProposalBuilder.Normalized(p.Item.ApplyValue ?? p.Item.Value)).Distinct(StringComparer.Ordinal).Count() > 1);
        if (clash is not null) throw Invalid("proposals", $"Zaakceptowano różne wartości pola „{clash.First().Item.Label}” — zostaw jedną.");
        // Nothing accepted means no new version; the checks above still run first.
        if (selected.Count == 0) return current.Offer;
        var products = await ProductsAsync(selected, cancellationToken);
        var today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        // This dry run on the current document yields the applied list and the new costs.
        // UpdateAsync repeats the same apply step on the document it passes in.
        var plan = SourceApply.Apply(current.Offer.Document, selected, products, today);
        // The pending application is written before the offer is saved. If the process stops
        // before confirmation, ResolvePendingAsync can still find the saved version by its
        // operation id.
        var application = new SourceApplication(
            Ids.New("app"), operationId, expected.Revision, expected.ContentHash, null, null, plan.Applied,
            ApplicationState.Pending, clock.GetUtcNow().UtcDateTime, null);
        await store.UpdateStateAsync(offerId, s => { s.Applications.Add(application); return s; }, cancellationToken);
        StoredOffer saved;
        try
        {
            saved = await offers.UpdateAsync(offerId, expected, operationId,
                document => SourceApply.Apply(document, selected, products, today).Document, cancellationToken);
        }
        catch
        {
            // The save was rejected: nothing changed, so the pending application must not keep
            // blocking new proposals.
            await store.UpdateStateAsync(offerId, s => { s.Applications.RemoveAll(a => a.Id == application.Id); return s; }, CancellationToken.None);
            // Rethrows the original exception after the pending record has been removed.
            throw;
        }
        if (plan.NewCosts.Count > 0)
        {
            // New costs are appended to the cost lines of the revision the application started
            // from, and saved under the new revision.
            var existing = await costs.GetAsync(offerId, expected.Revision, cancellationToken);
            await costs.SaveAsync(offerId, saved.Version.Revision, [.. existing, .. plan.NewCosts], cancellationToken);
        }
        // Confirmation is written with CancellationToken.None, so a cancelled request cannot leave
        // the application pending after the offer was saved.
        await store.UpdateStateAsync(offerId, s => Confirm(s, application.Id, saved.Version), CancellationToken.None);
        return saved;
    }

    /// <summary>Undoes an application by restoring the offer version it started from, as long as the
    /// offer has not changed since; otherwise the version history is the place to go.</summary>
    public async Task<StoredOffer> UndoApplicationAsync(string offerId, string applicationId, OfferVersion expected, string operationId, CancellationToken cancellationToken)
    {
        var stored = await offers.GetAsync(offerId, cancellationToken);
        // Pending applications are settled first, so the application's state and after-version are
        // current.
        var state = await ResolvePendingAsync(stored, cancellationToken);
        var application = state.Applications.FirstOrDefault(a => a.Id == applicationId)
            ?? throw new EntityNotFoundException("Nie znaleziono zastosowanych propozycji.");
        // A replay of this undo returns the offer as it is, once the application id is known to
        // exist.
        if (stored.Document.Metadata.LastOperationId == operationId) return stored;
        // Only an applied application with a positive starting revision can be undone here.
        if (application.State != ApplicationState.Applied || application.RevisionBefore <= 0)
            throw Invalid("applicationId", "Tych zmian nie można już cofnąć tutaj — użyj historii wersji oferty.");
        if (stored.Version != expected) throw new OfferConflictException(stored.Version);
        // The offer must still be exactly the version the application produced, matched by both
        // revision and content hash.
        if (stored.Version.Revision != application.RevisionAfter || stored.Version.ContentHash != application.HashAfter)
            throw Invalid("applicationId", "Oferta zmieniła się po zastosowaniu propozycji — cofnij zmiany w historii wersji oferty.");
        var restored = await history.RestoreAsync(offerId, application.RevisionBefore, expected, operationId, cancellationToken);
        await store.UpdateStateAsync(offerId, s =>
        {
            var index = s.Applications.FindIndex(a => a.Id == applicationId);
            // Marked Undone with a timestamp; the entry stays in the list.
            if (index >= 0) s.Applications[index] = s.Applications[index] with { State = ApplicationState.Undone, UndoneAt = clock.GetUtcNow().UtcDateTime };
            return s;
        }, CancellationToken.None);
        return restored;
    }

    /// <summary>Shows how the offer would look with the accepted proposals plus the ticked ones,
    /// marking each changed place; of clashing values of one field only the first is shown.</summary>
    public async Task<SourcePreview> PreviewAsync(string offerId, IReadOnlyList<string> proposalIds, CancellationToken cancellationToken)
    {
        var current = await ProposalsAsync(offerId, cancellationToken);
        // Every ticked id must exist, or the preview fails.
        var ticked = proposalIds.Distinct(StringComparer.Ordinal)
            .Select(id => current.View.Proposals.FirstOrDefault(p => p.Id == id) ?? throw new EntityNotFoundException("Nie znaleziono propozycji."))
            .ToList();
        // Accepted proposals come first, then ticked ones that are not applied and change
        // something. DistinctBy keeps the first entry for an id.
        var selected = current.View.ToApply.Concat(ticked.Where(p => p.AppliedIn is null && p.Item.Apply is not null))
            .DistinctBy(p => p.Id).ToList();
        var warnings = new List<string>();
        // Of clashing values for one single-value field, the first in selection order is kept and
        // the others are dropped with a warning.
        foreach (var clash in selected.Where(p => p.Kind == ProposalKind.Field && SourceProposalBuilder.SingleValueFields.Contains(p.Item.Apply))
            .GroupBy(p => p.Item.Apply, StringComparer.Ordinal)
            .Where(g => g.Select(p => SourceProposalBuilder.Normalized(p.Item.ApplyValue ?? p.Item.Value)).Distinct(StringComparer.Ordinal).Count() > 1)
            .ToList())
        {
            warnings.Add($"Wybrano różne wartości pola „{clash.First().Item.Label}” — podgląd pokazuje pierwszą, do zastosowania zostaw jedną.");
            var shown = clash.First();
            selected.RemoveAll(p => clash.Contains(p) && p != shown);
        }
        var today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        // The accepted and ticked proposals are applied to the in-memory document only; nothing is
        // saved.
        var result = SourceApply.Apply(current.Offer.Document, selected, await ProductsAsync(selected, cancellationToken), today);
        var document = result.Document;
        // Item positions are 1-based in document order and serve as the keys of the line marks.
        var linePositions = document.Metadata.Items.Select((item, index) => (item.LineId, Position: index + 1))
            .ToDictionary(x => x.LineId, x => x.Position, StringComparer.Ordinal);
        var blocks = document.Blocks.ToDictionary(b => b.Id, StringComparer.Ordinal);
        var blockMarks = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var lineMarks = new Dictionary<int, List<string>>();
        var paymentMarks = new List<string>();
        var changes = new List<SourcePreviewChange>();
        foreach (var proposal in selected)
        {
            var placements = result.Placements.Where(p => p.ProposalId == proposal.Id).ToList();
            var places = new List<string>();
            var marked = false;
            // A line placement outranks a section one. Payment and internal placements replace
            // whatever came before, so the last of them wins.
            var place = SourcePreviewPlace.Unchanged;
            foreach (var placement in placements)
            {
                switch (placement.Effect)
                {
                    case SourceApply.Effect.Line:
                        // A line is marked only if its id is still among the document's items.
                        if (placement.LineId is { } lineId && linePositions.TryGetValue(lineId, out var position))
                        {
                            Add(lineMarks, position, proposal.Id);
                            places.Add($"Wycena — pozycja {position}");
                            marked = true;
                            place = SourcePreviewPlace.Line;
                        }
                        break;
                    case SourceApply.Effect.Block:
                        if (placement.BlockId is { } blockId && blocks.TryGetValue(blockId, out var block))
                        {
                            var title = SectionTitle(block);
                            // A hidden section is listed as a place but not marked, because it
                            // does not appear in the PDF.
                            if (block.Hidden) places.Add($"Sekcja „{title}” (ukryta w PDF)");
                            else
                            {
                                Add(blockMarks, blockId, proposal.Id);
                                places.Add($"Sekcja „{title}”");
                                marked = true;
                            }
                            place = place == SourcePreviewPlace.Line ? place : SourcePreviewPlace.Section;
                        }
                        break;
                    case SourceApply.Effect.Payment:
                        paymentMarks.Add(proposal.Id);
                        places.Add("Warunki płatności");
                        marked = true;
                        place = SourcePreviewPlace.Payment;
                        break;
                    case SourceApply.Effect.Internal:
                        // Internal fields are listed but never marked in the document.
                        places.Add(InternalPlace(placement.Field));
                        place = SourcePreviewPlace.Internal;
                        break;
                }
            }
            // Places are deduplicated and joined with semicolons. A proposal with no placement is
            // reported as already contained in the offer.
            changes.Add(new SourcePreviewChange(proposal, place,
                places.Count > 0 ? string.Join("; ", places.Distinct(StringComparer.Ordinal)) : "Bez zmian — oferta już to zawiera", marked));
        }
        // Ticked proposals left out of the selection are explained in one of three ways: already
        // applied, information only, or dropped as a clash.
        foreach (var skipped in ticked.Where(p => selected.All(s => s.Id != p.Id)))
            changes.Add(new SourcePreviewChange(skipped, SourcePreviewPlace.Unchanged,
                skipped.AppliedIn is not null ? "Już w ofercie — zastosowane wcześniej"
                : skipped.Item.Apply is null ? "Tylko informacja — nie zmienia oferty"
                : "Pominięte w podglądzie — inna wartość tego pola jest pokazana", false));
        var marks = new PreviewMarks(
            blockMarks.ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value, StringComparer.Ordinal),
            lineMarks.ToDictionary(x => x.Key, x => (IReadOnlyList<string>)x.Value),
            paymentMarks);
        return new SourcePreview(current.Offer.Version, document, marks, changes, warnings);
    }

    private static string SectionTitle(OfferBlock block)
    {
        // Takes the first line that starts with '#' after its leading whitespace, with line
        // endings normalized. Example: "## Zakres" gives "Zakres".
        var heading = block.Markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .FirstOrDefault(l => l.TrimStart().StartsWith('#'));
        // Without a heading, a pricing table gets the pricing title and any other block the
        // untitled label.
        if (heading is null) return block.IsPricingTable ? "Wycena" : "Sekcja bez tytułu";
        return heading.Trim().TrimStart('#').Trim();
    }

    /// <summary>
    /// Maps internal field names to the place labels shown in the preview; any unknown field gets a
    /// general label.
    /// </summary>
    private static string InternalPlace(string field) => field switch
    {
        "deadline" => "Termin w opisie potrzeb (dane wewnętrzne)",
        "agreements" => "Ustalenia z klientem (dane wewnętrzne)",
        "needs" => "Opis potrzeb (dane wewnętrzne)",
        "budget" => "Budżet klienta (dane wewnętrzne)",
        "taxCode" => "Stawka VAT nowych pozycji do wyceny",
        _ => "Dane wewnętrzne oferty"
    };

    private async Task<Dictionary<string, Product>> ProductsAsync(IEnumerable<SourceProposal> selected, CancellationToken cancellationToken)
    {
        var products = new Dictionary<string, Product>(StringComparer.Ordinal);
        // Only row proposals with a product id are looked up, each id once; products missing from
        // the catalog are left out.
        foreach (var id in selected.Select(p => p.Item.Line?.ProductId).OfType<string>().Distinct())
            if (await catalog.FindAsync(id, cancellationToken) is { } product)
                products[id] = product;
        return products;
    }

    /// <summary>Resolves pending applications: those that actually saved become Applied with the
    /// version they produced, those that did not are removed.</summary>
    private async Task<SourceState> ResolvePendingAsync(StoredOffer stored, CancellationToken cancellationToken)
    {
        var state = await store.StateAsync(stored.Id, cancellationToken);
        // Fast path: with nothing pending, the state is returned without a write.
        if (state.Applications.All(a => a.State != ApplicationState.Pending)) return state;
        var resolved = new Dictionary<string, OfferVersion?>(StringComparer.Ordinal);
        foreach (var pending in state.Applications.Where(a => a.State == ApplicationState.Pending))
        {
            OfferVersion? after = null;
            // The current version itself was produced by the pending operation.
            if (stored.Document.Metadata.LastOperationId == pending.OperationId) after = stored.Version;
            else if (stored.Version.Revision > pending.RevisionBefore
                && await repository.GetRevisionAsync(stored.Id, pending.RevisionBefore + 1, cancellationToken) is { } next
                && next.Metadata.LastOperationId == pending.OperationId)
                after = new OfferVersion(pending.RevisionBefore + 1, "");
            resolved[pending.Id] = after;
        }
        // The updater looks each entry up again by id and Pending state, so an entry settled in
        // the meantime is skipped. Unmatched entries are removed.
        return await store.UpdateStateAsync(stored.Id, s =>
        {
            foreach (var (id, version) in resolved)
            {
                var index = s.Applications.FindIndex(a => a.Id == id && a.State == ApplicationState.Pending);
                if (index < 0) continue;
                if (version is null) s.Applications.RemoveAt(index);
                else s.Applications[index] = s.Applications[index] with { State = ApplicationState.Applied, RevisionAfter = version.Revision, HashAfter = version.ContentHash };
            }
            return s;
        }, cancellationToken);
    }
}
