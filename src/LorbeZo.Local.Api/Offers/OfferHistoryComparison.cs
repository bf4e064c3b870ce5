/*
 * Builds a list of field-level differences between two snapshots of an offer, for display in its
 * history view. Each compared value is read by property name through reflection and turned into
 * Polish display text. A change is recorded only when the two texts differ. References, lines and
 * blocks are matched by their ids, so added, removed or reordered items are paired correctly. The
 * result carries the compared revision and the newer snapshot's version.
 */
using System.Reflection;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;

namespace LorbeZo.Local.Api.Offers;

/// <summary>
/// Porównuje dwie wersje oferty w utrwalonym stanie, bez zmieniania właściwego szkicu.
/// </summary>
internal static class OfferHistoryComparison
{
    /// <summary>Buduje zestaw różnic między starszą wersją a już zapisanym szkicem.</summary>
    public static OfferHistoryComparisonDto Build(int revision, OfferDetailDto before, OfferDetailDto after,
        IReadOnlyDictionary<string, string>? historicalHashes = null,
        IReadOnlyDictionary<string, string>? currentHashes = null)
    {
        // The local functions below append to this list in call order. That order is offer data,
        // parties, brief, references, lines, totals, profitability and then blocks.
        var changes = new List<OfferHistoryChangeDto>();
        AddFields("Dane oferty", "offer", before, after, [
            ("Title", "Tytuł"), ("OfferType", "Typ oferty"), ("Currency", "Waluta"),
            ("ValidUntil", "Ważna do"), ("PaymentTerms", "Warunki płatności")
        ]);
        // Only the template name is compared, so a template change that keeps the same name is not
        // reported.
        Add("Dane oferty", "template", "Układ dokumentu", before.Template.Name, after.Template.Name, false);
        // The assignment is reported with labels instead of the ids. If both sides hold different
        // ids, the row reads "Klient z wybranej wersji" against "Inny klient".
        if (before.ClientId != after.ClientId) Add("Klient", "client-assignment", "Przypisanie", before.ClientId is null ? "Bez kartoteki" : "Klient z wybranej wersji", after.ClientId is null ? "Bez kartoteki" : "Inny klient", false);
        if (before.InvestmentId != after.InvestmentId) Add("Inwestycja", "investment-assignment", "Przypisanie", before.InvestmentId is null ? "Bez inwestycji" : "Inwestycja z wybranej wersji", after.InvestmentId is null ? "Bez inwestycji" : "Inna inwestycja", false);
        AddFields("Klient", "customer", before.Customer, after.Customer, [
            ("Name", "Nazwa"), ("ContactPerson", "Osoba kontaktowa"), ("TaxId", "NIP"),
            ("Address", "Adres"), ("Email", "E-mail"), ("Phone", "Telefon")
        ]);
        AddFields("Inwestycja", "investment", before.Investment, after.Investment, [("Name", "Nazwa"), ("Address", "Adres")]);
        AddFields("Opis potrzeb (wewnętrzne)", "brief", before.Brief, after.Brief, [
            ("Needs", "Potrzeby"), ("Deadline", "Termin"), ("Constraints", "Ograniczenia"),
            ("Budget", "Budżet"), ("Agreements", "Ustalenia z klientem")
        ]);
        AddFields("Dostępność", "availability", before.Availability, after.Availability, [("Confirmed", "Potwierdzona"), ("ConfirmedOn", "Data potwierdzenia")]);

        // The union lists each reference id once, covering ids present on either side.
        foreach (var id in before.References.Select(r => r.Id).Union(after.References.Select(r => r.Id)))
        {
            var b = before.References.FirstOrDefault(r => r.Id == id);
            var a = after.References.FirstOrDefault(r => r.Id == id);
            // The id comes from one of the two sides, so the null-forgiving operator holds. The
            // older name is preferred, which keeps a renamed reference under its previous heading.
            var refGroup = $"Materiał źródłowy (wewnętrzne): {(b ?? a)!.Name}";
            Add(refGroup, $"reference.{id}.exists", "Obecność", b is null ? "Brak" : "W ofercie", a is null ? "Brak" : "W ofercie", false);
            AddFields(refGroup, $"reference.{id}", b, a, [
                ("FileName", "Plik"), ("Versions", "Wersje"), ("Excluded", "Wyłączony z kontekstu")
            ]);
            // Skrót treści pliku z wybranej wersji porównywany ze skrótem bieżącym.
            var histHash = historicalHashes?.GetValueOrDefault(id);
            // A content row is added only when both hashes exist and differ. If either hash is
            // missing, the file content is treated as not comparable and nothing is reported.
            if (histHash is not null)
            {
                var curHash = currentHashes?.GetValueOrDefault(id);
                if (curHash is not null && histHash != curHash)
                    Add(refGroup, $"reference.{id}.content", "Zawartość", "Plik z wybranej wersji", "Inny plik", false);
            }
        }

        foreach (var id in before.Lines.Select(l => l.LineId).Union(after.Lines.Select(l => l.LineId)))
        {
            var b = before.Lines.FirstOrDefault(l => l.LineId == id);
            var a = after.Lines.FirstOrDefault(l => l.LineId == id);
            // The group is keyed by the older name when the line existed before, as with
            // references.
            var lineGroup = $"Pozycja: {b?.Name ?? a!.Name}";
            Add(lineGroup, $"{id}.exists", "Obecność", b is null ? "Brak" : "W ofercie", a is null ? "Brak" : "W ofercie", false);
            // Positions are 1-based. For example, a line moved from the first slot to the third
            // yields "1" against "3". A line missing on one side gets null there.
            Add(lineGroup, $"{id}.order", "Kolejność", b is null ? null : before.Lines.ToList().IndexOf(b) + 1, a is null ? null : after.Lines.ToList().IndexOf(a) + 1, false);
            AddFields(lineGroup, id, b, a, [
                ("Name", "Nazwa"), ("Description", "Opis"), ("Kind", "Rodzaj"), ("Quantity", "Ilość"),
                ("Unit", "Jednostka"), ("UnitPriceNet", "Cena netto"), ("DiscountPercent", "Rabat (%)"),
                ("TaxCode", "VAT"), ("PriceType", "Typ ceny"), ("PriceDate", "Data ceny"),
                ("PriceSource", "Źródło ceny"), ("Net", "Wartość netto"),
                ("UnitCost", "Koszt jednostkowy (wewnętrzne)"), ("CostSource", "Źródło kosztu (wewnętrzne)"),
                ("ReviewNote", "Do sprawdzenia (wewnętrzne)")
            ]);
            // For a missing line or basis, the null-conditional chain passes null, so each field
            // reads as empty on that side.
            AddFields(lineGroup, $"{id}.basis", b?.Basis, a?.Basis, [
                ("RequestedQuantity", "Ilość zamówiona"), ("RequestedUnit", "Jednostka zamówienia"),
                ("WastePercent", "Zapas (%)"), ("BillingBasis", "Podstawa rozliczenia"),
                ("Packages", "Liczba opakowań"), ("SalesQuantity", "Ilość sprzedaży")
            ]);
            AddFields(lineGroup, $"{id}.packaging", b?.Basis?.Packaging, a?.Basis?.Packaging, [
                ("ContentPerPackage", "Zawartość opakowania"), ("ContentUnit", "Jednostka zawartości"),
                ("PackageUnit", "Jednostka opakowania"), ("RoundUpToPackages", "Zaokrąglanie do opakowań")
            ]);
        }

        AddFields("Podsumowanie", "totals", before.Totals, after.Totals, [("Net", "Netto"), ("VatTotal", "VAT"), ("Gross", "Brutto")]);
        AddFields("Rentowność (wewnętrzne)", "profit", before.Profitability, after.Profitability, [
            ("Cost", "Łączny koszt"), ("Profit", "Zysk"), ("MarkupPercent", "Narzut (%)"),
            ("MarginPercent", "Marża (%)"), ("LinesWithoutCost", "Pozycje bez kosztu")
        ]);

        // Porównanie sekcji oferty po identyfikatorze (nie indeksie), żeby dodanie,
        // usunięcie lub zmiana kolejności jednej z nich nie rozjeżdżała porównania
        // pozostałych.
        foreach (var id in before.Blocks.Select(b => b.Id).Union(after.Blocks.Select(b => b.Id)))
        {
            var b = before.Blocks.FirstOrDefault(x => x.Id == id);
            var a = after.Blocks.FirstOrDefault(x => x.Id == id);
            // The heading is the first Markdown line starting with '#', with leading '#' and
            // spaces removed. For example, "## Warunki" gives "Warunki". If no such line exists,
            // the block id is used.
            var title = (b ?? a)!.Markdown.Split('\n').FirstOrDefault(s => s.StartsWith('#'))?.TrimStart('#', ' ') ?? id;
            var blockGroup = $"Sekcja: {title}";
            Add(blockGroup, $"{id}.exists", "Obecność", b is null ? "Brak" : "W ofercie", a is null ? "Brak" : "W ofercie", false);
            Add(blockGroup, $"{id}.order", "Kolejność", b is null ? null : before.Blocks.ToList().IndexOf(b) + 1, a is null ? null : after.Blocks.ToList().IndexOf(a) + 1, false);
            // Only block text sets the text flag, so only it gets a word-level diff.
            Add(blockGroup, $"{id}.text", "Treść", b?.Markdown, a?.Markdown, true);
            AddFields(blockGroup, id, b, a, [("Type", "Rodzaj"), ("Hidden", "Ukryta"), ("PageBreakBefore", "Nowa strona przed sekcją")]);
        }

        // The version comes from the newer snapshot, the one the comparison ends at.
        return new(revision, after.Version, changes);

        // Returns null when the object is null or has no public instance property of that name.
        // Every field of an absent object therefore reads as null.
        static object? Value(object? obj, string property) => obj?.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public)?.GetValue(obj);
        // The enum arms and the DateOnly arm must stay above the IFormattable arm, because those
        // types also implement IFormattable and would otherwise get invariant default text. Enum
        // values not listed fall into the last arm of each switch.
        static string? Display(object? value) => value switch
        {
            null => null,
            bool b => b ? "Tak" : "Nie",
            string[] list => string.Join(", ", list),
            OfferType t => t switch { OfferType.Materials => "Materiały", OfferType.Services => "Usługi", _ => "Materiały z wykonaniem" },
            ItemKind k => k == ItemKind.Material ? "Materiał" : "Usługa",
            PriceType p => p switch { PriceType.Fixed => "Stała", PriceType.From => "Od", _ => "Indywidualna" },
            BillingBasis basis => basis == BillingBasis.Content ? "Zawartość" : "Opakowania",
            DateOnly date => date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
        void Add(string group, string key, string label, object? older, object? newer, bool text = false)
        {
            var before = Display(older);
            var after = Display(newer);
            // Comparison is done on display text, not raw values. Two nulls, or values with
            // identical text, produce no row.
            if (before == after) return;
            // WordDiff receives empty strings in place of null, so a block added or removed diffs
            // against empty text.
            changes.Add(new(group, key, label, before, after, text ? WordDiff.Compute(before ?? "", after ?? "") : null));
        }
        void AddFields(string group, string key, object? older, object? newer, (string Property, string Label)[] fields)
        {
            // Keys take the form "prefix.Property", for example "totals.Net". This keeps each row
            // distinguishable within its group.
            foreach (var (property, label) in fields) Add(group, $"{key}.{property}", label, Value(older, property), Value(newer, property), false);
        }
    }
}
