/*
 * Turns each source material's analysis into the proposals, requirement checks and notes that the
 * sources view shows, and reads the stored state without changing it. Build gathers draft items
 * per material: checklist items from MaterialItems, request items from RequestItems, and
 * requirements from Requirements. It then gives each draft a stable id from its content key and
 * occurrence, overlays any stored decision, and previews content edits against the target block.
 * It finally runs MarkConflicts and then MarkDuplicates over the whole list. Decisions are keyed
 * by those hashed ids, so a decision survives re-analysis as long as the proposal's content and
 * its order among identical proposals stay the same.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Units;

namespace LorbeZo.Local.Core.Sources;

/// <summary>
/// Proposals and requirements shown to the user, with no side effect: decisions
/// live in the state, so a re-analysed version keeps what the user already
/// decided. Content proposals carry their block and how the change would land
/// in its text.
/// </summary>
public static partial class SourceProposalBuilder
{
    /// <summary>
    /// Group label that every request-derived item carries apart from content-change items.
    /// </summary>
    public const string GroupRequests = "Ustalenia klienta";
    /// <summary>
    /// Group label for proposals that would edit the text of an offer block (ProposalKind.Content).
    /// </summary>
    public const string GroupContent = "Zmiany treści oferty";
    /// <summary>
    /// Name-overlap threshold used by SameName. Both directions must reach it before two material
    /// lines count as the same work.
    /// </summary>
    public const double SameLine = 0.8;
    /// <summary>
    /// Looser name-overlap threshold used by MarkDuplicates against the offer's existing items.
    /// Either direction reaching it is enough to flag a possible duplicate.
    /// </summary>
    public const double SimilarLine = 0.6;

    /// <summary>
    /// Returns one SourceView for all materials. The order of the materials list sets the proposal
    /// order, which the occurrence numbering, the duplicate detection and the earlier-than checks
    /// in MarkDuplicates all depend on.
    /// </summary>
    public static SourceView Build(OfferDocument offer, IReadOnlyList<SourceMaterialInput> materials,
        SourceState state, DateTime now)
    {
        // Drafts keep their input so that ids and notes can be built after every material is read.
        // Block and ContentChange are set only for content drafts coming from RequestItems.
        var drafts = new List<(SourceMaterialInput Input, ProposalKind Kind, ChecklistItem Item,
            string? Block, string? ContentChange)>();
        var notes = new List<SourceMaterialNotes>();
        var requirements = new List<SourceRequirementView>();

        foreach (var input in materials)
        {
            // Material items go into drafts before request items, and LegacyDecisions numbers
            // occurrences over the same material items in this order, so legacy decisions map onto
            // the same ids.
            var (items, material) = MaterialItems(offer, input, now);
            notes.Add(material);

            foreach (var offerItem in items)
            {
                // Material items get their kind from KindOf and have no target block. Only
                // RequestItems produces Content proposals.
                drafts.Add((input, KindOf(offerItem), offerItem, null, null));
            }
            foreach (var (kind, item, block, change) in RequestItems(offer, input))
            {
                drafts.Add((input, kind, item, block, change));
            }
            // Requirements are built per material alongside the proposals, but they keep their own
            // ids and decisions in state.Requirements, not state.Decisions.
            requirements.AddRange(Requirements(offer, input, state));
        }

        // Counts how often each material-plus-key pair has appeared. Two identical drafts from one
        // material get occurrences 1 and 2, and therefore distinct ids.
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        // First applied record per content key. It is used only to tell whether an earlier
        // application came from a different material.
        var previouslyApplied = state.Applied.GroupBy(a => a.ContentKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Maps each content key to the id of the first application in the Applied state that
        // contained it. A proposal whose key is here is treated as already in the offer.
        var appliedElsewhere = state.Applications.Where(a => a.State == ApplicationState.Applied)
            .SelectMany(a => a.Proposals.Select(p => (p.ContentKey, a.Id)))
            .GroupBy(x => x.ContentKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.Ordinal);

        var proposals = new List<SourceProposal>();
        foreach (var (input, kind, item, block, change) in drafts)
        {
            var key = ContentKey(kind, item, block);
            // The counter key is the material id concatenated directly with the content key, and
            // it is incremented before use, so numbering starts at 1.
            var occurrence = occurrences[input.Material.Id + key] = occurrences.GetValueOrDefault(input.Material.Id + key) + 1;
            // The id hashes material, key and occurrence, so the same statement re-read from a new
            // version of the same material gets the same id and finds its earlier decision.
            var id = ProposalId(input.Material.Id, key, occurrence);
            var decided = state.Decisions.TryGetValue(id, out var decision);
            // A stored decision replaces status, and possibly the line, value and apply value,
            // through WithDecision, so the user's edits win over the model's reading.
            var resolved = decided ? WithDecision(item, decision!) : item;
            // A before/after preview is built only for content proposals with a block, and only
            // while they still need action or the user has decided them. An undecided proposal
            // already present in the text (status Ok) gets no preview.
            var targetBlock = kind == ProposalKind.Content && block is not null && (item.Status != ChecklistStatus.Ok || decided)
                ? offer.Blocks.FirstOrDefault(b => b.Id == block)
                : null;
            // The preview applies the resolved apply value, falling back to the value, through
            // ContentChange.Apply. The change text is the existing deadline line for a terms
            // conflict, and null otherwise.
            var (before, after) = targetBlock is not null
                ? (targetBlock.Markdown, ContentChange.Apply(targetBlock.Markdown, change, resolved.ApplyValue ?? resolved.Value))
                : (null, null);

            // Matching is by content key, not by id, so the same content proposed by another
            // material or another version is also recognised as already applied.
            var appliedId = appliedElsewhere.GetValueOrDefault(key);
            if (appliedId is not null)
            {
                // Applied content is forced to Ok whatever the stored decision says. Its note
                // mentions another material when the first applied record came from one.
                resolved = resolved with
                {
                    Status = ChecklistStatus.Ok,
                    Note = Join("Już w ofercie — zastosowano wcześniej", previouslyApplied[key].MaterialId != input.Material.Id ? "z innego materiału" : null)
                };
            }

            // The item's own id is replaced by the proposal id so the UI and the decisions share
            // one identifier. ConflictsWith starts empty and Duplicate starts null, and the two
            // passes below fill them.
            proposals.Add(new SourceProposal(id, key, input.Material.Id, input.Version.Number, kind,
                resolved with { Id = id }, block, before, after, Array.Empty<string>(), null,
                appliedId, decided, change));
        }

        // Conflicts must be marked before duplicates: MarkDuplicates reads ConflictsWith so it
        // doesn't also flag a quantity conflict as a similar line.
        proposals = MarkConflicts(proposals, materials);
        proposals = MarkDuplicates(proposals, offer, materials);
        return new SourceView(proposals, requirements, notes);
    }

    /// <summary>
    /// One application per version carried a decisions map and was either pending
    /// or applied. This turns that shape into per-proposal decisions and applied
    /// proposals, so old projects read as they always did.
    /// </summary>
    public static (Dictionary<string, ProposalDecision> Decisions, IReadOnlyList<AppliedProposal> Applied)
        LegacyDecisions(string materialId, int version, IReadOnlyList<ChecklistItem> items,
            IReadOnlyDictionary<string, ChecklistDecision> decisions, bool applied, DateTime now)
    {
        // Converts old per-item decisions into decisions keyed by the same proposal ids that Build
        // computes for those items.
        var result = new Dictionary<string, ProposalDecision>(StringComparer.Ordinal);
        var done = new List<AppliedProposal>();
        // The occurrence counter here is keyed only by content key. All items share one material
        // id, so the numbering matches Build's per-material numbering for material items.
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in items.Where(IsMaterialItem))
        {
            // The block is null because legacy items are never content proposals, so the key
            // matches what Build computes for the same item.
            var key = ContentKey(KindOf(item), item, null);
            // The occurrence is counted before the decision check, so items without a decision
            // still take their number and later duplicates keep the right occurrence.
            var occurrence = occurrences[key] = occurrences.GetValueOrDefault(key) + 1;
            var id = ProposalId(materialId, key, occurrence);
            if (!decisions.TryGetValue(item.Id, out var decision))
            {
                continue;
            }
            // Legacy decisions carry no name or value override, so only status, unit and quantity
            // carry over.
            result[id] = new ProposalDecision(decision.Status, decision.Unit, decision.Quantity, null, null, now);
            // An item counts as applied only when its version was applied, the user accepted it
            // (status Ok), and it has a target to apply to.
            if (applied && decision.Status == ChecklistStatus.Ok && item.Apply is not null)
            {
                done.Add(new AppliedProposal(id, key, materialId, version, item.Label, item.Value));
            }
        }
        return (result, done);
    }

    /// <summary>
    /// Item ids that the whole-offer checklist layer produces itself. IsMaterialItem drops them so
    /// the same check doesn't show twice.
    /// </summary>
    private static readonly HashSet<string> WholeOfferItems = new(StringComparer.Ordinal) { "recipient", "valid-until", "guarantee" };

    /// <summary>Fields that can hold one value only, so two materials disagreeing is a conflict; other fields just accumulate.</summary>
    public static readonly IReadOnlySet<string> SingleValueFields = new HashSet<string>(StringComparer.Ordinal)
        { "paymentTerms", "deadline", "taxCode", "needs", "budget" };

    // Material items, dropping the ones the whole-offer layer already produced.
    private static bool IsMaterialItem(ChecklistItem item)
        => !WholeOfferItems.Contains(item.Id) && (item.Source is not null || item.Apply is not null);

    /// <summary>
    /// Maps an item's apply target to a proposal kind. "line" becomes Line, no target becomes Info,
    /// and any other target becomes Field. Content never comes from here.
    /// </summary>
    private static ProposalKind KindOf(ChecklistItem item) => item.Apply switch
    {
        "line" => ProposalKind.Line,
        null => ProposalKind.Info,
        _ => ProposalKind.Field,
    };

    /// Material items with the material's own warnings, and how much of it was read — a wall of
    /// text that came out blank is easy to miss otherwise.
    private static (IReadOnlyList<ChecklistItem> Items, SourceMaterialNotes Notes) MaterialItems(
        OfferDocument offer, SourceMaterialInput input, DateTime now)
    {
        // Analyses stored with LegacyItems are shown as they were saved. Otherwise the checklist
        // is rebuilt from the current offer on every call.
        var analysis = input.Analysis;
        // A material without extracted text is read as an empty document rather than skipped, so
        // it still gets notes.
        var text = input.Text ?? new DocumentText(Array.Empty<TextPage>(), Array.Empty<string>());
        IReadOnlyList<ChecklistItem> items;
        IReadOnlyList<string> warnings;
        IReadOnlyList<ChecklistSource> injections;
        IReadOnlyList<ScanPage> scans;
        bool layout;
        if (analysis.LegacyItems is not null)
        {
            items = analysis.LegacyItems;
            warnings = analysis.Warnings.ToArray();
            injections = analysis.LegacyInjections ?? Array.Empty<ChecklistSource>();
            scans = Array.Empty<ScanPage>();
            // On the legacy path layout is inferred from the text itself: any line with a bounding
            // box counts.
            layout = text.Pages.Any(p => p.Lines.Any(l => l.Box is not null));
        }
        else
        {
            // Catalogue lookups are served from matches precomputed in the analysis. A missing
            // scope entry becomes an empty list, while a missing table entry is passed on as the
            // dictionary default.
            var checklist = ReferenceChecklistBuilder.Build(new ChecklistInput(offer,
                new ReferenceDocument { FileName = input.Material.Name, Sha256 = input.Version.Sha256 },
                text, analysis.Scope,
                name => analysis.TableMatches.GetValueOrDefault(name),
                name => analysis.ScopeMatches.GetValueOrDefault(name) ?? new List<CatalogMatch>(),
                now, SourceReader.MaxLines));
            items = checklist.Items;
            warnings = analysis.Warnings.Concat(checklist.Warnings).ToArray();
            injections = checklist.Injections;
            scans = checklist.Scans ?? Array.Empty<ScanPage>();
            layout = checklist.HasLayout;
        }

        // The filter runs on both paths, so legacy items also lose whole-offer and source-less
        // items.
        items = items.Where(IsMaterialItem).ToList();

        // No AI model = no analysis: everything above came from keywords. Say so plainly instead of
        // presenting the keyword lists as if a model had read the material.
        if (!analysis.ByModel && analysis.LegacyItems is null && warnings.All(w => !w.StartsWith("Lokalne AI", StringComparison.Ordinal)))
        {
            // The earlier prefix check keeps this warning from being added twice when the analysis
            // already carries a similar one.
            warnings = warnings.Append("Lokalne AI nie przeanalizowało materiału — prośby i wymagania rozpoznaliśmy po słowach kluczowych. Sprawdź je z materiałem.").ToArray();
        }

        // A material past the analysed prefix is otherwise silent about the rest — no lists, no
        // warnings — and reads as if the rest of the material holds nothing.
        var coverage = SourceCoverage.Of(input.Text, analysis);
        // Legacy analyses never get the partial-coverage warning, even when their line counts say
        // the material was cut off.
        if (analysis.TotalLines > analysis.AnalyzedLines && analysis.LegacyItems is null)
        {
            warnings = warnings.Append($"Przeanalizowaliśmy {analysis.AnalyzedLines} z {analysis.TotalLines} linii materiału — dalsza część nie ma propozycji ani wymagań.").ToArray();
        }

        // Warnings are de-duplicated here because analysis and checklist warnings may repeat each
        // other.
        return (items, new SourceMaterialNotes(input.Material.Id, input.Version.Number,
            warnings.Distinct().ToList(), injections, coverage, scans, layout));
    }

    // Each client request becomes an agreement item, and its parts (scope, deadline,
    // payment) become proposals for the tables, fields and offer text.
    private static IEnumerable<(ProposalKind Kind, ChecklistItem Item, string? Block, string? ContentChange)>
        RequestItems(OfferDocument offer, SourceMaterialInput input)
    {
        // A lazy iterator: items are yielded in request order, and for each request the agreement
        // comes first, then its parts in stored order.
        var meta = offer.Metadata;
        var analysis = input.Analysis;
        // Both target blocks are resolved once. When one is missing, the content proposals for
        // that part are simply not produced.
        var scopeBlock = ScopeBlock(offer);
        var termsBlock = TermsBlock(offer);
        for (var index = 0; index < analysis.Requests.Count; index++)
        {
            var request = analysis.Requests[index];
            var agreement = meta.Brief?.Agreements;
            // A request already found in the brief's agreements is shown as Ok, not as a new
            // agreement.
            var agreed = agreement is { Length: > 0 } && FactGuard.PhraseOccursIn(request.Text, agreement);
            // Every request is first an agreement for the needs description, then its parts
            // point at catalogue positions, the scope block and the terms.
            yield return (ProposalKind.Field, new ChecklistItem("agreement", GroupRequests,
                "Ustalenie klienta", request.Text,
                agreed ? ChecklistStatus.Ok : ChecklistStatus.Found, request.Source,
                agreed
                    ? "Jest już w ustaleniach z klientem"
                    : "Trafi do ustaleń w opisie potrzeb (dane wewnętrzne) — AI korzysta z nich przy pisaniu treści oferty.",
                ChecklistFix.None, "agreements", request.Text), null, null);
            // Parts refer to their request by a 1-based number, so index + 1 links them.
            var parts = analysis.RequestParts.Where(p => p.Request == index + 1).ToList();
            // A request without a deadline part still gets one when its text states a deadline.
            if (!parts.Any(p => p.Kind == RequestPartKind.Deadline))
            {
                // A deadline part is synthesised only when the request has none. The phrase found
                // serves as both name and quote.
                var due = SourceReader.DeadlinePhrase(request.Text);
                if (due is not null)
                {
                    // The synthetic part's number is set to index + 1 so it stays consistent with
                    // the model-produced parts it joins.
                    parts.Add(new(index + 1, RequestPartKind.Deadline, due, due));
                }
            }
            foreach (var part in parts)
            {
                // Each part's source keeps the request's location but quotes only the part.
                var source = request.Source with { Quote = part.Quote };
                switch (part.Kind)
                {
                    case RequestPartKind.Scope:
                        // The work is added as a lumpsum item (1 kpl.), marked to be checked:
                        // the user fills in the real cost.
                        var raw = new ChecklistLine(part.Name, null, null, null, null, null, true);
                        // The lumpsum line has no product id, so MarkConflicts and MarkDuplicates
                        // compare it by name.
                        yield return (ProposalKind.Line, new ChecklistItem("request-scope", GroupRequests,
                                "Pozycja z ustaleń", part.Name, ChecklistStatus.Found, source,
                                "Z prośby klienta: „" + part.Quote + "”. "
                                + "Dodamy jako ryczałt (1 kpl.) do wyceny, oznaczony do sprawdzenia.", ChecklistFix.None, Apply: "line", Line: raw), null, null);
                        // Up to three catalogue matches, unless the offer already has the product.
                        var variants = analysis.ScopeMatches.GetValueOrDefault(part.Name) ?? new List<CatalogMatch>();
                        // Catalogue matches are skipped when the offer already holds that product
                        // id. There is no name check here.
                        foreach (var product in variants.Take(ReferenceChecklistBuilder.ProposalsPerItem))
                        {
                            // Each catalogue proposal carries the product id, so its content key
                            // and duplicate check use the product, and ChecklistFix.Quantity asks
                            // the user for the amount.
                            if (!meta.Items.Any(i => i.ProductId == product.ProductId))
                            {
                                yield return (ProposalKind.Line, new ChecklistItem("request-product", GroupRequests,
                                        "Propozycja z katalogu", product.Name + " (" + UnitCatalog.Symbol(product.Unit) + ")",
                                        ChecklistStatus.Ai, source,
                                        $"Pasuje do: „{part.Quote}”. Cena z katalogu — wpisz ilość w {UnitCatalog.Symbol(product.Unit)}, aby dodać.",
                                        ChecklistFix.Quantity, Apply: "line",
                                        Line: new ChecklistLine(product.Name, null, product.Unit, product.ProductId, product.Name, null, false)), null, null);
                            }
                        }
                        // The scope block gets the point itself, unless its text already holds it.
                        if (scopeBlock is not null)
                        {
                            // The scope point is written as a markdown list item, and that exact
                            // text is also its apply value, so re-analysis yields the same content
                            // key.
                            var sentence = "- " + part.Name;
                            // A point counts as present when either the part name or the quoted
                            // request text occurs in the block. Present points are Ok and get no
                            // preview in Build.
                            var present = FactGuard.PhraseOccursIn(part.Name, scopeBlock.Markdown)
                                || FactGuard.PhraseOccursIn(part.Quote, scopeBlock.Markdown);
                            yield return (ProposalKind.Content, new ChecklistItem("request-content", GroupContent,
                                    $"Sekcja „{Title(scopeBlock)}”", sentence,
                                    present ? ChecklistStatus.Ok : ChecklistStatus.Found, source,
                                    present
                                        ? $"Jest już w sekcji „{Title(scopeBlock)}”."
                                        : $"Dopisze punkt do sekcji „{Title(scopeBlock)}”.",
                                    ChecklistFix.None, Apply: "content", ApplyValue: sentence), scopeBlock.Id, null);
                        }
                        break;
                    case RequestPartKind.Deadline:
                        var deadline = part.Quote;
                        // Three outcomes: no brief deadline gives Found, a matching one gives Ok,
                        // and a different one gives a conflict item against the brief value.
                        yield return (ProposalKind.Field, meta.Brief?.Deadline is { Length: > 0 } briefDeadline
                                ? SourceReader.SameDeadline(briefDeadline, deadline)
                                    ? new ChecklistItem("request-deadline", GroupRequests, "Termin", deadline,
                                        ChecklistStatus.Ok, source, "Zgodne z opisem potrzeb",
                                        ChecklistFix.None, Apply: "deadline", ApplyValue: deadline)
                                    : ReferenceChecklistBuilder.ConflictItem("request-deadline", "Termin", deadline, source, "deadline", briefDeadline, GroupRequests)
                                : new ChecklistItem("request-deadline", GroupRequests, "Termin", deadline,
                                    ChecklistStatus.Found, source, "Z prośby klienta — trafi do terminu w opisie potrzeb.",
                                    ChecklistFix.None, Apply: "deadline", ApplyValue: deadline), null, null);
                        // The same term must reach the offer text, or the document keeps a date nobody asked for.
                        if (termsBlock is not null)
                        {
                            // Looks for an existing "Termin …:" line in the terms block. Its value
                            // decides between confirm, append or conflict.
                            var (existing, existingTerm) = DeadlineLine(termsBlock.Markdown);
                            var sentence = "Termin realizacji: " + deadline + ".";
                            // SameDeadline compares the parsed term rather than raw text, so a
                            // different wording of the same term stays Ok.
                            if (existingTerm is not null && SourceReader.SameDeadline(existingTerm, deadline))
                            {
                                yield return (ProposalKind.Content, new ChecklistItem("request-content", GroupContent,
                                        $"Sekcja „{Title(termsBlock)}”", sentence, ChecklistStatus.Ok, source,
                                        "Termin jest już w treści sekcji.", ChecklistFix.None, Apply: "content", ApplyValue: sentence), termsBlock.Id, null);
                            }
                            else
                            {
                                // When the block has no deadline line the sentence is appended.
                                // When it has a different one the proposal needs a decision, and
                                // the existing line is passed as the content change so the preview
                                // targets that line.
                                yield return (ProposalKind.Content, existingTerm is null
                                        ? new ChecklistItem("request-content", GroupContent,
                                            $"Sekcja „{Title(termsBlock)}”", sentence, ChecklistStatus.Found, source,
                                            $"Dopisze termin do sekcji „{Title(termsBlock)}”.", ChecklistFix.None, Apply: "content", ApplyValue: sentence)
                                        : new ChecklistItem("request-content", GroupContent,
                                            $"Sekcja „{Title(termsBlock)}”", sentence, ChecklistStatus.Need, source,
                                            $"Konflikt: w treści oferty jest „{existing!.Trim()}”. Potwierdź, aby zmienić termin w tekście, albo pomiń, aby go zostawić.",
                                            ChecklistFix.None, Apply: "content", ApplyValue: sentence, Conflict: existing!.Trim()), termsBlock.Id, existing);
                            }
                        }
                        break;
                    case RequestPartKind.Payment:
                        // Payment terms follow the deadline pattern but compare against the
                        // offer's payment terms using SameText.
                        yield return (ProposalKind.Field, meta.PaymentTerms is { Length: > 0 }
                                ? SourceReader.SameText(meta.PaymentTerms, part.Quote)
                                    ? new ChecklistItem("request-payment", GroupRequests, "Płatność", part.Quote,
                                        ChecklistStatus.Ok, source, "Zgodne z ofertą", ChecklistFix.None, Apply: "paymentTerms", ApplyValue: part.Quote)
                                    : ReferenceChecklistBuilder.ConflictItem("request-payment", "Płatność", part.Quote, source,
                                        "paymentTerms", meta.PaymentTerms, GroupRequests)
                                : new ChecklistItem("request-payment", GroupRequests, "Płatność", part.Quote,
                                    ChecklistStatus.Found, source, "Z prośby klienta",
                                    ChecklistFix.None, Apply: "paymentTerms", ApplyValue: part.Quote), null, null);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Requirement views are computed per material. The user's stored status and block link are
    /// overlaid on the computed status, which is never overwritten.
    /// </summary>
    private static IEnumerable<SourceRequirementView> Requirements(OfferDocument offer,
        SourceMaterialInput input, SourceState state)
    {
        var analysis = input.Analysis;
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        var agreed = offer.Metadata.Brief?.Deadline;
        for (var index = 0; index < analysis.Requirements.Count; index++)
        {
            var requirement = analysis.Requirements[index];
            // The basis combines kind and normalized text, so identical requirements in one
            // material differ only by occurrence.
            var basis = $"{requirement.Kind}|{Normalized(requirement.Text)}";
            var occurrence = occurrences[basis] = occurrences.GetValueOrDefault(basis) + 1;
            // Requirement ids start with "r" and proposal ids with "p". Both use the same
            // 15-hex-character hash.
            var id = "r" + Hash($"{input.Material.Id}|{basis}#{occurrence}");

            // The best offer text match supplies the default linked block when the user hasn't
            // linked one.
            var match = OfferTextIndex.Best(requirement.Text, offer);
            // Model assessments are tied to requirements by position in analysis.Requirements.
            var ai = analysis.Assessments.FirstOrDefault(a => a.Index == index);
            // An answer about block text that has since changed is dropped, not trusted.
            OfferBlock? linkedBlock = ai?.BlockId is { } aiBlockId
                ? offer.Blocks.FirstOrDefault(b => b.Id == aiBlockId) : null;
            // An assessment without a block is trusted only when the text index finds no match
            // either. An assessment naming a block is trusted only if that block still exists and
            // its hash is unchanged.
            var aiTrusted = ai is not null && (ai.BlockId is null
                ? match is null : linkedBlock is not null && OfferTextIndex.BlockHash(linkedBlock) == ai.BlockHash);

            string? reason = null;
            var proposedByModel = false;
            RequirementStatus status;
            // A deadline that differs from the one in the needs description is a conflict,
            // unless it dates the offer submission rather than the job.
            if (requirement.Kind == RequirementKind.Deadline && agreed is { Length: > 0 }
                && SourceReader.DeadlinePhrase(requirement.Text) is { } stated
                && !SourceReader.SameDeadline(stated, agreed) && !IsSubmissionDeadline(requirement.Text))
            {
                // A deadline conflict outranks any model assessment, so a model answer of covered
                // can't hide a date that differs from the brief.
                status = RequirementStatus.Conflict;
                reason = "W opisie potrzeb termin: „" + agreed + "”.";
            }
            else if (ai is not null && aiTrusted)
            {
                proposedByModel = true;
                // Any assessment outside the three known values falls back to ToCheck.
                status = ai.Assessment switch
                {
                    RequirementAssessment.Covered => RequirementStatus.Covered,
                    RequirementAssessment.Missing => RequirementStatus.Missing,
                    RequirementAssessment.NotApplicable => RequirementStatus.NotApplicable,
                    _ => RequirementStatus.ToCheck
                };
            }
            else
            {
                // With no trusted assessment everything starts as ToCheck. The reason is set only
                // when an untrusted model answer existed.
                status = RequirementStatus.ToCheck;
                if (ai is not null)
                {
                    reason = "Ocena AI dotyczyła wcześniejszej treści oferty — sprawdź ponownie.";
                }
            }
            if (requirement.Kind == RequirementKind.Document)
            {
                // Document requirements always carry this note, appended after any earlier reason.
                reason = Join(reason, "Dokumenty dołączasz sam do wysyłki oferty — aplikacja nie dodaje załączników.");
            }

            var stored = state.Requirements.TryGetValue(id, out var decision);
            // A stored decision's status becomes the current status. The computed status is still
            // returned so the UI can show both.
            var current = stored ? decision!.Status : status;
            var blockId = match?.BlockId;
            var stale = false;
            // A stored link replaces the text-index match. It becomes stale when that block was
            // removed or its hash no longer matches the one saved with the decision.
            if (stored && decision!.BlockId is { } linkedId)
            {
                blockId = decision.BlockId;
                var linked = offer.Blocks.FirstOrDefault(b => b.Id == linkedId);
                stale = decision.BlockId is not null && (linked is null || OfferTextIndex.BlockHash(linked) != decision.BlockHash);
                if (stale)
                {
                    // The earlier reason stays visible after the stale note.
                    reason = Join("Treść powiązanej sekcji zmieniła się po ocenie — sprawdź ponownie.", reason);
                }
            }
            // The title is looked up for whichever block id won, stored or matched. An id whose
            // block no longer exists gets no title.
            string? blockTitle = blockId is not null && offer.Blocks.FirstOrDefault(b => b.Id == blockId) is { } block
                ? Title(block)
                : null;
            yield return new SourceRequirementView(id, input.Material.Id, input.Version.Number,
                requirement.Kind, requirement.Text, requirement.Source, status, proposedByModel,
                current, stored, stale, blockId, blockTitle, reason);
        }
    }

    /// <summary>
    /// Returns a copy in which conflicting proposals carry notes, adjusted statuses and
    /// ConflictsWith ids. The input list is left unchanged and the order is kept.
    /// </summary>
    private static List<SourceProposal> MarkConflicts(List<SourceProposal> proposals, IReadOnlyList<SourceMaterialInput> materials)
    {
        // The ToDictionary call expects material ids to be unique in materials.
        var names = materials.ToDictionary(m => m.Material.Id, m => m.Material.Name, StringComparer.Ordinal);
        var result = proposals.ToList();

        // Different materials answering the same single-value field with different values.
        foreach (var group in proposals.Where(p => p.Kind == ProposalKind.Field && p.AppliedIn is null && p.Item.Apply is { } a && SingleValueFields.Contains(a))
                     .GroupBy(p => p.Item.Apply, StringComparer.Ordinal))
        {
            // Values are compared after Normalized, so differences only in case-folding or
            // punctuation don't count as a conflict.
            var values = group.Select(p => Normalized(p.Item.ApplyValue ?? p.Item.Value)).Distinct(StringComparer.Ordinal).ToList();
            var materialsOf = group.Select(p => p.MaterialId).Distinct(StringComparer.Ordinal).ToList();
            // A conflict needs at least two distinct values and at least two materials. Differing
            // values inside one material alone are left alone.
            if (values.Count < 2 || materialsOf.Count < 2)
            {
                continue;
            }
            // The first proposal the user accepted (decided and Ok) becomes the chosen value for
            // the group.
            var chosen = group.FirstOrDefault(p => p.Decided && p.Item.Status == ChecklistStatus.Ok);
            foreach (var proposal in group)
            {
                // A proposal only conflicts with proposals from other materials that carry a
                // different value. One that agrees with every other material is left as it is.
                var others = group.Where(o => o.MaterialId != proposal.MaterialId
                    && Normalized(o.Item.ApplyValue ?? o.Item.Value) != Normalized(proposal.Item.ApplyValue ?? proposal.Item.Value)).ToList();
                if (others.Count == 0)
                {
                    continue;
                }
                var note = string.Join(" ", others.Select(o => $"W materiale „{names[o.MaterialId]}”: „{o.Item.Value}”."));
                var item = proposal.Item;
                // Undecided proposals are skipped in favour of a chosen value, or else set to
                // Need. Decided ones keep their status and only gain the note.
                if (!proposal.Decided)
                {
                    item = chosen is not null && chosen.Id != proposal.Id
                        ? item with { Status = ChecklistStatus.Skip, Note = Join($"Wybrano wartość z materiału „{names[chosen.MaterialId]}”", null) }
                        : item with { Status = ChecklistStatus.Need, Note = Join("Konflikt między materiałami — wybierz jedną wartość.", Join(note, item.Note)) };
                }
                else
                {
                    item = item with { Note = Join(note, item.Note) };
                }
                Replace(result, proposal with { Item = item, ConflictsWith = others.Select(o => o.Id).ToList() });
            }
        }

        // Same work, different quantities or units.
        var lines = result.Where(p => p.Kind == ProposalKind.Line && p.AppliedIn is null && p.Item.Line is { ProductId: null }).ToList();
        foreach (var proposal in lines)
        {
            var line = proposal.Item.Line!;
            // Both quantities must be known. A line missing a quantity never conflicts, even when
            // its unit differs.
            var conflicts = lines.Where(o => o.MaterialId != proposal.MaterialId && SameName(o.Item.Line!.Name, line.Name)
                && o.Item.Line!.Quantity is not null && line.Quantity is not null
                && (o.Item.Line!.Quantity != line.Quantity || o.Item.Line!.Unit != line.Unit)).ToList();
            if (conflicts.Count == 0)
            {
                continue;
            }
            // The current entry is re-read from result rather than from lines, so this pass builds
            // on the copy it is updating.
            var reference = result.First(p => p.Id == proposal.Id);
            var note = string.Join(" ", conflicts.Select(o => $"Inna ilość w materiale „{names[o.MaterialId]}”: {Quantity(o.Item.Line!)}."));
            var item = reference.Decided
                ? reference.Item with { Note = Join(note, reference.Item.Note) }
                : reference.Item with { Status = ChecklistStatus.Need, Note = Join("Konflikt między materiałami — sprawdź ilość.", Join(note, reference.Item.Note)) };
            Replace(result, reference with { Item = item, ConflictsWith = conflicts.Select(o => o.Id).ToList() });
        }
        return result;
    }

    private static List<SourceProposal> MarkDuplicates(List<SourceProposal> proposals, OfferDocument offer, IReadOnlyList<SourceMaterialInput> materials)
    {
        var names = materials.ToDictionary(m => m.Material.Id, m => m.Material.Name, StringComparer.Ordinal);
        // Proposals are walked in order, so only an earlier proposal can make a later one a
        // duplicate, and the first one is never flagged.
        var result = new List<SourceProposal>(proposals.Count);
        var seen = new Dictionary<string, SourceProposal>(StringComparer.Ordinal);
        foreach (var proposal in proposals)
        {
            string? note = null;
            // The same content key from a different material is a duplicate. A repeat from the
            // same material falls through to the line checks below.
            if (proposal.AppliedIn is null && seen.TryGetValue(proposal.ContentKey, out var earlier) && earlier.MaterialId != proposal.MaterialId)
            {
                note = $"Ta sama propozycja jest w materiale „{names[earlier.MaterialId]}” — nie dodawaj jej dwa razy.";
            }
            else if (proposal.AppliedIn is null && proposal.Kind == ProposalKind.Line && proposal.Item.Line is { } line && (proposal.Item.Status != ChecklistStatus.Skip || proposal.Decided))
            {
                // Matches by product id, or by name overlap from either side reaching SimilarLine
                // against the existing item's name snapshot.
                var existing = offer.Metadata.Items.FirstOrDefault(i =>
                    line.ProductId is not null && i.ProductId == line.ProductId
                    || ReferenceChecklistBuilder.NameOverlap(line.Name, i.NameSnapshot) >= SimilarLine
                    || ReferenceChecklistBuilder.NameOverlap(i.NameSnapshot, line.Name) >= SimilarLine);
                if (existing is not null)
                {
                    note = $"Możliwy duplikat: w ofercie jest „{existing.NameSnapshot}”.";
                }
                else
                {
                    // Without an offer match, look for an earlier line from another material with
                    // similar wording but a different key. Lines already marked as conflicting
                    // with this one are excluded so they get one note, not two.
                    var similar = proposals.FirstOrDefault(o => o.MaterialId != proposal.MaterialId
                        && o.Kind == ProposalKind.Line && o.Item.Line is { } l && o.ContentKey != proposal.ContentKey
                        && SameName(l.Name, line.Name) && !o.ConflictsWith.Contains(proposal.Id) && proposals.IndexOf(o) < proposals.IndexOf(proposal));
                    if (similar is not null)
                    {
                        note = $"Podobna pozycja jest w materiale „{names[similar.MaterialId]}”: „{similar.Item.Line!.Name}”.";
                    }
                }
            }
            // TryAdd keeps the first proposal per key, so notes always name the earliest material.
            seen.TryAdd(proposal.ContentKey, proposal);
            result.Add(note is null ? proposal : proposal with { Duplicate = note });
        }
        return result;
    }

    /// <summary>
    /// Swaps in the updated record at the position of the same id. The id must be present in the
    /// list.
    /// </summary>
    private static void Replace(List<SourceProposal> list, SourceProposal proposal)
        => list[list.FindIndex(p => p.Id == proposal.Id)] = proposal;

    // Two material lines describe the same work when their names, without the amounts,
    // overlap both ways.
    private static bool SameName(string a, string b)
    {
        // Amounts with their units are removed before comparing, so "Malowanie 120 m2" and
        // "Malowanie 80 m2" compare as the same work.
        var first = Amounts().Replace(a, " ");
        var second = Amounts().Replace(b, " ");
        return ReferenceChecklistBuilder.NameOverlap(first, second) >= SameLine
            && ReferenceChecklistBuilder.NameOverlap(second, first) >= SameLine;
    }

    /// <summary>
    /// Matches a number with an optional decimal part and an optional unit that is not followed by
    /// a letter or digit. For example "2 szt." is removed whole, while in "5 mm" only "5" matches.
    /// </summary>
    [GeneratedRegex(@"\d+(?:[.,]\d+)?\s*(?:m2|m²|m3|m³|mb|szt\.?|kpl\.?|kg|godz\.?|t|m|l)?(?![\p{L}\d])")]
    private static partial Regex Amounts();

    /// <summary>The item as the tables apply it: the user's name, unit and quantity, not the model's.</summary>
    public static ChecklistItem WithDecision(ChecklistItem item, ProposalDecision d)
    {
        // A line proposal gets overrides in its line. Any other proposal gets them in its value
        // and apply value.
        var line = item.Line;
        // Unit and quantity fall back to the model's values when the decision leaves them null. A
        // blank name keeps the original, and any other name is trimmed.
        ChecklistLine? overridden = line is null ? null : line with
        {
            Unit = d.Unit ?? line.Unit,
            Quantity = d.Quantity is { } q ? q : line.Quantity,
            Name = string.IsNullOrWhiteSpace(d.Name) ? line.Name : d.Name.Trim()
        };
        // The displayed value is rebuilt only when the decision set a unit, quantity or name. For
        // example, quantity 12 on line "Malowanie" gives "Malowanie · 12" plus the unit symbol.
        var value = overridden is not null
            ? (d.Unit is not null || d.Quantity is not null || d.Name is not null
                ? LineValue(overridden)
                : item.Value)
            : d.Value is { Length: > 0 } ? d.Value : item.Value;
        // A form field typed by hand must land as typed, not as the model's value it was shown.
        var apply = overridden is null && d.Value is { Length: > 0 } && item.Apply is not null
            ? d.Value
            : item.ApplyValue;
        // The decision's status always replaces the item's, even when nothing else changed.
        return item with { Status = d.Status, Line = overridden, Value = value, ApplyValue = apply };
    }

    /// <summary>Stable key: what the proposal says, not the user's current wording.</summary>
    public static string ContentKey(ProposalKind kind, ChecklistItem item, string? block) => kind switch
    {
        ProposalKind.Line => "line|" + item.Line!.ProductId + "|" + Normalized(item.Line!.Name) + "|"
            + item.Line!.Quantity?.ToString(CultureInfo.InvariantCulture) + "|" + item.Line!.Unit,
        ProposalKind.Field => "field|" + item.Apply + "|" + Normalized(item.ApplyValue ?? item.Value),
        ProposalKind.Content => "content|" + block + "|" + Normalized(item.ApplyValue ?? item.Value),
        _ => "info|" + Normalized(item.Label) + "|" + Normalized(item.Value)
    };

    /// <summary>
    /// The key and occurrence are hashed together with the material id, giving "p" followed by 15
    /// hex characters.
    /// </summary>
    public static string ProposalId(string materialId, string contentKey, int occurrence)
        => "p" + Hash($"{materialId}|{contentKey}#{occurrence}");

    /// <summary>The block request points go into: authored as the "scope" section, else any scope-like block.</summary>
    public static OfferBlock? ScopeBlock(OfferDocument offer)
        => offer.Blocks.FirstOrDefault(b => b.Id == "scope")
        ?? offer.Blocks.FirstOrDefault(b => !b.IsPricingTable
            && OfferBlockText.Title(b.Markdown) is { } title && FactGuard.Fold(title).Contains("zakres", StringComparison.Ordinal));

    /// <summary>The block a deadline belongs in: the schedule, else the terms, else a terms-like block.</summary>
    public static OfferBlock? TermsBlock(OfferDocument offer)
        => offer.Blocks.FirstOrDefault(b => b.Id == "schedule")
        ?? offer.Blocks.FirstOrDefault(b => b.Id == "terms")
        ?? offer.Blocks.FirstOrDefault(b => !b.IsPricingTable
            && OfferBlockText.Title(b.Markdown) is { } title && TermsTitle().IsMatch(FactGuard.Fold(title)));

    /// <summary>
    /// Applied to folded titles. Any of these fragments anywhere in the title is enough.
    /// </summary>
    [GeneratedRegex("harmonogram|warunk|termin")]
    private static partial Regex TermsTitle();

    /// The block's own "Termin …:" line and its value, when it has one.
    public static (string? Line, string? Value) DeadlineLine(string markdown)
    {
        // Line endings are normalised first so that "\r\n" text splits the same way. Only the
        // first matching line is returned.
        foreach (var line in markdown.ReplaceLineEndings("\n").Split('\n'))
        {
            if (DeadlineLabel().Match(FactGuard.Fold(line)).Success)
            {
                var colon = line.IndexOf(':', StringComparison.Ordinal);
                // The value is what follows the first colon, with trailing dots and surrounding
                // asterisks and spaces removed. For example "**Termin realizacji:** 30 dni."
                // yields "30 dni". A line with no colon returns a null value.
                return (line, colon >= 0 ? line[(colon + 1)..].Trim().TrimEnd('.').Trim('*', ' ') : null);
            }
        }
        return (null, null);
    }

    /// <summary>
    /// Requires one of the listed labels right after optional leading non-word characters such as
    /// list or bold markers.
    /// </summary>
    [GeneratedRegex(@"^\W*termin (realizacji|wykonania|dostawy|zakonczenia|prac)\b")]
    private static partial Regex DeadlineLabel();

    // Deadlines that date the offer submission itself, not the job.
    private static bool IsSubmissionDeadline(string text)
        => SubmissionWords().IsMatch(FactGuard.Fold(text));

    /// <summary>
    /// Matched on folded text. Word boundaries keep these phrases from matching inside longer
    /// words.
    /// </summary>
    [GeneratedRegex(@"\b(skladani\w* ofert|zlozeni\w* ofert|otwarci\w* ofert|zwiazani\w* ofert\w*|wniesieni\w* wadium)\b")]
    private static partial Regex SubmissionWords();

    /// <summary>
    /// Falls back to the block id when the markdown has no title.
    /// </summary>
    private static string Title(OfferBlock block) => OfferBlockText.Title(block.Markdown) ?? block.Id;

    private static string LineValue(ChecklistLine line) => line.Name + " · " + Quantity(line);

    private static string Quantity(ChecklistLine line)
    {
        // Quantities show up to three decimals in Polish format, so 2.5 prints as "2,5" and
        // 1.23456 as "1,235". An unknown quantity prints "?".
        var qty = line.Quantity?.ToString("0.###", CultureInfo.GetCultureInfo("pl-PL")) ?? "?";
        return qty + " " + (line.Unit is null ? "(brak jednostki)" : UnitCatalog.Symbol(line.Unit));
    }

    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NonWord();

    /// <summary>
    /// Folds the text, splits it on runs of characters that are not letters or digits, and joins
    /// the words with single spaces. For text the fold leaves unchanged, "a,  b!" becomes "a b".
    /// </summary>
    public static string Normalized(string text)
        => string.Join(' ', NonWord().Split(FactGuard.Fold(text)).Where(w => w.Length > 0));

    /// <summary>
    /// Joins two notes as sentences: Join("A", "B") gives "A. B" and Join("A.", "B") gives "A. B".
    /// When the second part is empty the first is returned, or "" when both are missing.
    /// </summary>
    private static string? Join(string? first, string? second) => string.IsNullOrEmpty(second)
        ? first ?? ""
        : string.IsNullOrEmpty(first) ? second : first + (first.EndsWith('.') ? " " : ". ") + second;

    private static string Hash(string text)
    {
        // The hash is SHA-256 over UTF-8, cut to the first 15 lowercase hex characters (60 bits),
        // which keeps ids short and stable across runs.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexStringLower(bytes)[..15];
    }
}
