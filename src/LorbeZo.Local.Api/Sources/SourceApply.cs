using LorbeZo.Local.Api.Offers;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Local.Api.Sources;

/// <summary>
/// Przeniesienie zatwierdzonych propozycji do dokumentu oferty — przy zastosowaniu
/// (POST /apply) i w podglądzie. Każda przeniesiona propozycja — pozycja, sekcja,
/// warunek handlowy, termin lub uzgodnienie — ma wpis w wyniku i miejsce, w które
/// trafiła; ślad materiału to osobny wpis <see cref="SourceApplication"/> (wywołujący
/// zapisuje ofertę i — w ramach tej samej akcji — ślady). Każda zatwierdzona
/// propozycja trafia w jeden konkretny cel; pozycje są tylko dopisywane —
/// istniejąca nigdy nie jest nadpisywana po cichu.
/// </summary>
internal static class SourceApply
{
    public static Result Apply(OfferDocument current, IReadOnlyList<SourceProposal> selected,
                               IReadOnlyDictionary<string, Product> products, DateOnly today)
    {
        var meta = current.Metadata;
        var applied = new List<AppliedProposal>();
        var placements = new List<Placement>();
        // Only the first taxCode proposal counts, and it is read before any line is built, so
        // every default line in this batch gets it whatever the proposal order. An unknown code
        // falls back to ToConfirm. Catalog lines keep the product's own code.
        string taxCode = selected.FirstOrDefault(p => p.Item.Apply == "taxCode")?.Item.ApplyValue is { } req
                         && TaxRates.TryGet(req, out _) ? req : TaxRates.ToConfirm;

        // Pozycja z produktem z katalogu dostaje dane
        // i jednostkę produktu, nie domyślne kpl/szt. Markdown sekcji „Zakres prac"
        // dostaje pozycje zakresu jako punkty.
        var newItems = new List<OfferItem>();
        var newCosts = new List<OfferCostLine>();
        var onOffer = meta.Items.Select(i => i.ProductId)
            .OfType<string>().ToHashSet(StringComparer.Ordinal);
        foreach (var p in selected.Where(p => p.Kind == ProposalKind.Line))
        {
            var line = p.Item.Line!;
            // Recorded before the duplicate check, so skipped line proposals still appear in
            // Applied with a None placement.
            applied.Add(Record(p));
            // HashSet.Add returns false for a product already on the offer and also for a second
            // proposal of the same product in this batch.
            if (line.ProductId is { } pid && !onOffer.Add(pid))
            {
                // Produkt jest już w ofercie (dotyczy obu ścieżek: z katalogu i domyślnej) —
                // propozycja nie może zdublować pozycji.
                placements.Add(new Placement(p.Id, Effect.None));
                continue;
            }
            // Unknown or archived products fall through to the default line below, which carries
            // no ProductId.
            if (line.ProductId is { } articleId && products.TryGetValue(articleId, out var article)
                && !article.Archived)
            {
                var (item, cost) = OfferLineMapper.FromProduct(article, today);
                // Bez sprzedaży w opakowaniach ilość z materiału przechodzi na pozycję,
                // gdy jej jednostka zgadza się z jednostką produktu; inaczej zostaje
                // ilość nadana przy dodaniu z katalogu.
                if (item.QuantityBasis is null && line.Quantity is { } q
                    && line.Unit == article.Unit)
                    item = item with { Quantity = q };
                else if (item.QuantityBasis is not null && !line.Scope && line.Quantity is not null)
                    // Sprzedaż w pełnych opakowaniach: ilości z materiału nie da się
                    // przenieść na opakowania — ilość ustawia handlowiec.
                    item = item with
                    {
                        ReviewNote = "Sprzedaż w pełnych opakowaniach — wpisz potrzebną ilość"
                    };
                newItems.Add(item);
                placements.Add(new Placement(p.Id, Effect.Line, item.LineId));
                if (cost is not null) newCosts.Add(cost);
                continue;
            }
            var unit = line.Unit ?? (line.Scope ? "kpl" : "szt");
            var lineId = Ids.Line();
            placements.Add(new Placement(p.Id, Effect.Line, lineId));
            newItems.Add(new OfferItem
            {
                LineId = lineId,
                Kind = line.Scope
                    ? (meta.OfferType == OfferType.Materials ? ItemKind.Material : ItemKind.Labor)
                    : (unit is "usl" or "godz" or "dzien" or "m2"
                        ? ItemKind.Labor : ItemKind.Material),
                NameSnapshot = line.Name,
                DescriptionSnapshot = line.Stage is { } stg ? $"Etap: {stg}" : null,
                Quantity = line.Quantity ?? 1m,
                Unit = unit,
                UnitPriceNet = 0m,
                TaxCode = taxCode,
                PriceSource = "Do wyceny — pozycja z materiału źródłowego",
                ReviewNote = line.Scope && line.Quantity is null
                    ? "Ryczałt z materiału źródłowego — ustal ilość i cenę"
                    : "Z materiału źródłowego — ustal cenę i sprawdź ilość",
            });
        }

        // Propozycje pól trafiają w różne miejsca oferty: warunki handlowe
        // do paymentTerms, opis potrzeb do pól briefu, ustalenia jako punkty listy ustaleń.
        var brief = meta.Brief ?? new OfferBrief();
        // Each paymentTerms proposal overwrites the previous one, so the last one selected wins.
        var terms = meta.PaymentTerms;
        // Keeps meta.Brief unchanged, including a null brief, when no field proposal touched it.
        bool briefChanged = false;
        foreach (var p in selected.Where(p => p.Kind == ProposalKind.Field))
        {
            // ApplyValue, when present, takes precedence over the displayed Value.
            var value = p.Item.ApplyValue ?? p.Item.Value;
            applied.Add(Record(p));
            Effect effect;
            switch (p.Item.Apply)
            {
                case "paymentTerms":
                    terms = value;
                    effect = Effect.Payment;
                    break;
                // The deadline always overwrites. Needs and budget fill only empty fields; when
                // those are filled, the proposal falls to default and has no effect.
                case "deadline":
                    brief = brief with { Deadline = value };
                    briefChanged = true;
                    effect = Effect.Internal;
                    break;
                // Budżet i potrzeby klienta wpisane przez handlowca mają pierwszeństwo
                // przed propozycją (propozycja wypełnia tylko puste
                // pole); pole jest edytowalne w razie pomyłki.
                case "needs" when string.IsNullOrWhiteSpace(brief.Needs):
                    brief = brief with { Needs = value };
                    briefChanged = true;
                    effect = Effect.Internal;
                    break;
                case "budget" when string.IsNullOrWhiteSpace(brief.Budget):
                    brief = brief with { Budget = value };
                    briefChanged = true;
                    effect = Effect.Internal;
                    break;
                case "agreements":
                    // Uzgodnienia od klienta (propozycja, nie fakt
                    // o cenie): punkt listy, chyba że już tam jest.
                    if (brief.Agreements is null
                        || !FactGuard.PhraseOccursIn(value, brief.Agreements))
                    {
                        // The value is appended as a list item. For example, "- A" plus "B" gives
                        // "- A\n- B".
                        brief = brief with
                        {
                            Agreements = brief.Agreements is { Length: > 0 } a
                                ? $"{a.TrimEnd()}\n- {value}"
                                : $"- {value}",
                        };
                        briefChanged = true;
                        effect = Effect.Internal;
                    }
                    else
                    {
                        effect = Effect.None;
                    }
                    break;
                // The value was already used when the shared taxCode was chosen at the top.
                case "taxCode":
                    // Pozycje nowo dopisane w tym zatwierdzeniu dziedziczą wybraną
                    // stawkę (taxCode powyżej).
                    effect = Effect.Internal;
                    break;
                default:
                    effect = Effect.None;
                    break;
            }
            placements.Add(new Placement(p.Id, effect, Field:
                p.Item.Apply));
        }

        // Markdown sekcji: propozycja edycji wygrywa i jest zapisywana
        // w historii jako zmiana należąca do jej źródła (SourceApplication w tym samym
        // zapisie), nie do użytkownika. Pozycje zakresu
        // trafiają wyłącznie do pustej sekcji „Zakres prac".
        var blocks = current.Blocks.ToList();
        var scopeLines = selected
            .Where(p => p.Kind == ProposalKind.Line && p.Item.Line is { Scope: true })
            .Select(p => p.Item.Line!).ToList();
        // Scope lines reach a block only if the "scope" block has nothing but headings. Otherwise
        // they exist only as offer items.
        int scopeIdx = blocks.FindIndex(b => b.Id == "scope" && IsEmptySection(b.Markdown));
        if (scopeLines.Count > 0 && scopeIdx >= 0)
        {
            blocks[scopeIdx] = blocks[scopeIdx] with
            {
                Markdown = ReferenceChecklistBuilder.ScopeMarkdown(
                    HeadingOf(blocks[scopeIdx].Markdown), scopeLines),
            };
            // Scope lines therefore get two placements: a Line placement from the loop above and
            // this Block placement.
            foreach (var p in selected.Where(p => p.Kind == ProposalKind.Line
                                                  && p.Item.Line is { Scope: true }))
                placements.Add(new Placement(p.Id, Effect.Block, BlockId: blocks[scopeIdx].Id));
        }
        // Content proposals with no TargetBlockId are neither recorded nor placed.
        foreach (var proposal in selected.Where(
                     p => p.Kind == ProposalKind.Content && p.TargetBlockId is not null))
        {
            applied.Add(Record(proposal));
            int idx = blocks.FindIndex(b => b.Id == proposal.TargetBlockId);
            if (idx < 0)
            {
                // Sekcji docelowej nie ma w ofercie.
                placements.Add(new Placement(proposal.Id, Effect.None));
                continue;
            }

            var value = proposal.Item.ApplyValue ?? proposal.Item.Value;
            // Gdy ta sama treść jest już w sekcji (np. wpisana wyżej jako punkt zakresu),
            // propozycja jest wykonana i nie dopisuje nowego punktu.
            var currentMarkdown = blocks[idx].Markdown;
            // A proposal that replaces a line skips the duplicate check and always edits the
            // block.
            if (proposal.ReplaceLine is null
                && FactGuard.PhraseOccursIn(value.TrimStart('-', ' '), currentMarkdown))
            {
                // Index idx matches current.Blocks because blocks is an unmodified-order copy. If
                // the text was there before this call, the result is None; if an earlier step in
                // this call added it, the result is Block.
                placements.Add(new Placement(proposal.Id,
                    currentMarkdown == current.Blocks[idx].Markdown
                        ? Effect.None : Effect.Block, BlockId: blocks[idx].Id));
                continue;
            }

            blocks[idx] = blocks[idx] with
            {
                Markdown = ContentChange.Apply(blocks[idx].Markdown, proposal.ReplaceLine, value),
            };
            placements.Add(new Placement(proposal.Id, Effect.Block, BlockId: blocks[idx].Id));
        }

        // New items are only appended after the existing ones; existing items are never modified.
        var doc = current with
        {
            Metadata = meta with
            {
                Items = [.. meta.Items, .. newItems],
                PaymentTerms = terms,
                Brief = briefChanged ? brief : meta.Brief,
            },
            Blocks = blocks,
        };
        return new Result(doc, newCosts, applied, placements);
    }

    private static AppliedProposal Record(SourceProposal p) => new(
        p.Id, p.ContentKey, p.MaterialId, p.Version, p.Item.Label, p.Item.Value);

    /// <summary>
    /// Heading lines (after trimming) are ignored, CRLF is normalised, and an empty string counts
    /// as empty.
    /// </summary>
    private static bool IsEmptySection(string markdown) =>
        markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Where(l => !l.TrimStart().StartsWith('#')).All(string.IsNullOrWhiteSpace);

    /// <summary>Nagłówek sekcji z szablonu oferty — zostaje nad wpisanym zakresem.</summary>
    private static string HeadingOf(string markdown) =>
        markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .FirstOrDefault(l => l.TrimStart().StartsWith('#')) ?? "## Zakres prac";

    /// <summary>
    /// Skutek propozycji w ofercie — z niego podgląd pokazuje, gdzie
    /// propozycja trafiła.
    /// </summary>
    public enum Effect
    {
        /// <summary>Dopisana pozycja wyceny.</summary>
        Line,
        /// <summary>Propozycja edycji zapisana w treści sekcji.</summary>
        Block,
        /// <summary>Warunki handlowe ustawione.</summary>
        Payment,
        /// <summary>Zmiana danych wewnętrznych oferty (opis potrzeb, stawka VAT nowych pozycji).</summary>
        Internal,
        /// <summary>Propozycja niczego nie zmieniła (np. oferta już to zawiera).</summary>
        None,
    }

    public sealed record Result(OfferDocument Document, IReadOnlyList<OfferCostLine> NewCosts,
                                IReadOnlyList<AppliedProposal> Applied,
                                IReadOnlyList<Placement> Placements);

    /// <summary>
    /// Miejsce, w które trafiła propozycja: dopisana pozycja (LineId), sekcja
    /// (BlockId) albo pole oferty (Field).
    /// </summary>
    public sealed record Placement(string ProposalId, Effect Effect,
        string? LineId = null, string? BlockId = null, string? Field = null);
}
