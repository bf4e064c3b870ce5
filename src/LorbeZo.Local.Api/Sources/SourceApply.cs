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
/// Przeniesienie zatwierdzonych propozycji do roboczej sztuki — wyłącznie
/// POST /apply (dodanie materiału) oraz autopilot pierwszego wyceniania.
/// Każda decyzja i każda zmiana pozycji, sekcji,
/// warunku handlowego, terminu lub uzgodnienia ma wpis zmiany AI w tym samym
/// zapisie; ślad materiału to wpis source_application osobno (wywołujący zapisuje
/// sztukę i — w ramach tej samej akcji — ślady). Nie selektor: każdy
/// zatwierdzony potwierdza jeden konkretny cel; wpis w pozycji udokumentowany przez
/// dodanie albo udokumentowaną zmianę istniejącej — nigdy milczące nadpisanie.
/// </summary>
internal static class SourceApply
{
    public static Result Apply(OfferDocument current, IReadOnlyList<SourceProposal> selected,
                               IReadOnlyDictionary<string, Product> products, DateOnly today)
    {
        var meta = current.Metadata;
        var applied = new List<AppliedProposal>();
        var placements = new List<Placement>();
        string taxCode = selected.FirstOrDefault(p => p.Item.Apply == "taxCode")?.Item.ApplyValue is { } req
                         && TaxRates.TryGet(req, out _) ? req : TaxRates.ToConfirm;

        // Do pozycji dopisywany jest fragment artykułu — wzorzec
        // i jednostka artykułu, nie domyślne kpl/szt. Markdown sekcji „Zakres prac"
        // dostaje artykuł jako punkt pierwszy.
        var newItems = new List<OfferItem>();
        var newCosts = new List<OfferCostLine>();
        var onOffer = meta.Items.Select(i => i.ProductId)
            .OfType<string>().ToHashSet(StringComparer.Ordinal);
        foreach (var p in selected.Where(p => p.Kind == ProposalKind.Line))
        {
            var line = p.Item.Line!;
            applied.Add(Record(p));
            if (line.ProductId is { } pid && !onOffer.Add(pid))
            {
                // Artykuł jest już w ofercie (oba ścieżki: łamane i domyślne) —
                // wzorzec nie może zdublować pozycji.
                placements.Add(new Placement(p.Id, Effect.None));
                continue;
            }
            if (line.ProductId is { } articleId && products.TryGetValue(articleId, out var article)
                && !article.Archived)
            {
                var (item, cost) = OfferLineMapper.FromProduct(article, today);
                // Zakres łamany (ryczałt z pozycji): ilość = ile pasuje i na ile go stać —
                // pogrubiony wzorzec, nie artykuł sam z siebie. Sprzedaż w opakowaniach
                // odpada: artykuł zapada się do ryczałtu, a wzorzec wymaga ilości.
                // Ekran zakresu zamyka wzorzec: ilość z opisu przenoszona, zgodność
                // z artykułem sprzedażowym sama sprawdzana.
                if (item.QuantityBasis is null && line.Quantity is { } q
                    && line.Unit == article.Unit)
                    item = item with { Quantity = q };
                else if (item.QuantityBasis is not null && !line.Scope && line.Quantity is not null)
                    // Wzorzec w pełnych opakowaniach: rozmiary nie dają się złożyć przez
                    // snapshot — ilość ustawia handlowiec.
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

        // Decyzje rozsiane w sztuce: warunki handlowe
        // w paymentTerms, brief w polach, uzgodnienia jako punkty Uzgodnień.
        var brief = meta.Brief ?? new OfferBrief();
        var terms = meta.PaymentTerms;
        bool briefChanged = false;
        foreach (var p in selected.Where(p => p.Kind == ProposalKind.Field))
        {
            var value = p.Item.ApplyValue ?? p.Item.Value;
            applied.Add(Record(p));
            Effect effect;
            switch (p.Item.Apply)
            {
                case "paymentTerms":
                    terms = value;
                    effect = Effect.Payment;
                    break;
                case "deadline":
                    brief = brief with { Deadline = value };
                    briefChanged = true;
                    effect = Effect.Internal;
                    break;
                // Budżet i wymagania klienta edytowane przez handlowca mają pierwszeństwo
                // przed propozycją (scalenie nie rusza pól z wpisem
                // user_change); pole jest edytowalne w razie pomyłki.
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
        // w historii jako zmiana NALEŻĄCA do jej źródła (source_application w tym samym
        // zapisie) — nie użytkownika, nie więcej niż scalenie. Zakres z artykułów
        // trafia wyłącznie do pustej sekcji „Zakres prac".
        var blocks = current.Blocks.ToList();
        var scopeLines = selected
            .Where(p => p.Kind == ProposalKind.Line && p.Item.Line is { Scope: true })
            .Select(p => p.Item.Line!).ToList();
        int scopeIdx = blocks.FindIndex(b => b.Id == "scope" && IsEmptySection(b.Markdown));
        if (scopeLines.Count > 0 && scopeIdx >= 0)
        {
            blocks[scopeIdx] = blocks[scopeIdx] with
            {
                Markdown = ReferenceChecklistBuilder.ScopeMarkdown(
                    HeadingOf(blocks[scopeIdx].Markdown), scopeLines),
            };
            foreach (var p in selected.Where(p => p.Kind == ProposalKind.Line
                                                  && p.Item.Line is { Scope: true }))
                placements.Add(new Placement(p.Id, Effect.Block, BlockId: blocks[scopeIdx].Id));
        }
        foreach (var proposal in selected.Where(
                     p => p.Kind == ProposalKind.Content && p.TargetBlockId is not null))
        {
            applied.Add(Record(proposal));
            int idx = blocks.FindIndex(b => b.Id == proposal.TargetBlockId);
            if (idx < 0)
            {
                // Sekcji docelowej nie ma w sztuce.
                placements.Add(new Placement(proposal.Id, Effect.None));
                continue;
            }

            var value = proposal.Item.ApplyValue ?? proposal.Item.Value;
            // Gdy artykuł wszedł do tej sekcji jako punkt pierwszy,
            // ta sama postać punktu oznacza wykonanie propozycji, nie nowy punkt.
            var currentMarkdown = blocks[idx].Markdown;
            if (proposal.ReplaceLine is null
                && FactGuard.PhraseOccursIn(value.TrimStart('-', ' '), currentMarkdown))
            {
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

    private static bool IsEmptySection(string markdown) =>
        markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Where(l => !l.TrimStart().StartsWith('#')).All(string.IsNullOrWhiteSpace);

    /// <summary>Nagłówek sekcji należący do szablonu sztuki — reguła zakresu zostaje w niej.</summary>
    private static string HeadingOf(string markdown) =>
        markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .FirstOrDefault(l => l.TrimStart().StartsWith('#')) ?? "## Zakres prac";

    /// <summary>
    /// Skutek propozycji w sztuce — odsyłacz dla interfejsu, jedno znaczenie dla
    /// odmian problemu i wyników braków: nie „zastosowano", dopóki
    /// cała propozycja nie znalazła miejsca.
    /// </summary>
    public enum Effect
    {
        /// <summary>Dopisana pozycja cennikowa w zakresie prac.</summary>
        Line,
        /// <summary>Propozycja edycji zapisana w treści sekcji.</summary>
        Block,
        /// <summary>Warunki handlowe ustawione.</summary>
        Payment,
        /// <summary>Zmiana należna do propozycji, nie użytkownika.</summary>
        Internal,
        /// <summary>Propozycja nie trafiła — powód w odsyłaczu.</summary>
        None,
    }

    public sealed record Result(OfferDocument Document, IReadOnlyList<OfferCostLine> NewCosts,
                                IReadOnlyList<AppliedProposal> Applied,
                                IReadOnlyList<Placement> Placements);

    /// <summary>
    /// Ślad materiału: osobny wpis source_application w tym samym zapisie.
    /// Pozycje sztuki mają identyfikatory nadawane wyłącznie wewnątrz sztuki, znane
    /// dopiero po zapisie — powiązanie materiału z miejscem odbywa się po zapisie
    /// sztuki (zapis idempotentny), jako ostatnia operacja transakcji apply.
    /// </summary>
    public sealed record Placement(string ProposalId, Effect Effect,
        string? LineId = null, string? BlockId = null, string? Field = null);
}
