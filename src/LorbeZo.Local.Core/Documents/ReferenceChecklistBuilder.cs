/*
 * Builds a checklist that compares a reference document against the offer being assembled, and
 * turns the operator's choices into line and field defaults. Build is the entry point. It drops
 * scope items that read as instructions, then adds recipient and needs items. Next come
 * price-table rows from TableRows and scope items with catalogue proposals, then payment,
 * deadline, VAT, validity and price items. A final pass marks scan-read items for checking.
 * Catalogue matching comes in through the input's TableMatch and ScopeMatches. A shared set of
 * product ids stops any product being proposed twice. WithDecisions, ScopeMarkdown, Locate and
 * NameOverlap serve later steps with the same folded-word rules.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Imports;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Core.Units;

namespace LorbeZo.Local.Core.Documents;

/// <summary>
/// Turns an understood reference document into a checklist against the offer under construction, and the
/// checked items into wizard defaults. Everything here is deterministic, so the rules, the proposals and
/// the offer document can all be unit tested.
/// </summary>
public static partial class ReferenceChecklistBuilder
{
    /// <summary>
    /// Group labels shown to the operator. Scope items whose stage has a title go under "Zakres: "
    /// plus that title instead of GroupItems.
    /// </summary>
    public const string GroupRecipient = "Odbiorca i potrzeba";
    public const string GroupItems = "Zakres i pozycje";
    public const string GroupTerms = "Warunki handlowe";
    public const string GroupInternal = "Informacje wewnętrzne";

    /// <summary>
    /// ProposalsPerItem limits catalogue proposals for one scope item, and MaxProposals limits them
    /// across the whole checklist.
    /// </summary>
    public const int ProposalsPerItem = 3;
    public const int MaxProposals = 20;
    /// <summary>
    /// Upper bound used by NeedsFrom when it turns scope text into a needs description.
    /// </summary>
    public const int MaxNeedsLength = 1200;

    /// <summary>
    /// Used for capitalisation and for number output: comma decimals and Polish digit grouping.
    /// </summary>
    private static readonly CultureInfo Polish = CultureInfo.GetCultureInfo("pl-PL");

    // ----- checklist --------------------------------------------------------------------------

    public static ReferenceChecklist Build(ChecklistInput input)
    {
        var offer = input.Offer;
        var reference = input.Reference;
        var text = input.Text;

        // The reading comes from a language model that may obey text inside the document. A scope item
        // that reads as an operator instruction is dropped — never carried into offer text, never lifted
        // into the needs.
        var stages = input.Reading.Stages
            .Select(s => s with { Items = s.Items.Where(i => !Injection().IsMatch(FactGuard.Fold(i.Text))).ToList() })
            .Where(s => s.Items.Count > 0)
            .ToList();

        var items = new List<ChecklistItem>();
        // Starts from the text extraction's own warnings. Duplicates added later are removed by
        // Distinct when the checklist is returned.
        var warnings = new List<string>(text.Warnings);
        // When the reading did not come from the model, stages were not recognised, so the
        // operator is told to check the items by hand.
        if (!input.Reading.ByModel)
        {
            warnings.Add(
                "Lokalne AI nie przeanalizowało dokumentu — etapów nie rozpoznano, pozycje odczytaliśmy z punktów listy. Sprawdź je z dokumentem.");
        }

        // --- odbiorca i potrzeba ---------------------------------------------------------------

        var metadata = offer.Metadata;
        // The recipient always comes from the wizard and is marked Ok. The investment name is
        // appended only when the offer has one.
        items.Add(Item("recipient", GroupRecipient, "Odbiorca",
            metadata.Investment is { } investment ? $"{metadata.Customer.Name} — {investment.Name}" : metadata.Customer.Name,
            ChecklistStatus.Ok, null, "Ustalone w kreatorze"));

        if (input.Reading.Parties.Count > 0)
        {
            // At most four parties are shown, and the source points at the first of them. Status
            // is Skip because parties are never copied into the offer.
            var parties = input.Reading.Parties.Take(4).ToList();
            items.Add(Item("reference-parties", GroupRecipient, "Strony w dokumencie",
                string.Join(" · ", parties.Select(p => p.Text)), ChecklistStatus.Skip, SourceOf(parties[0]),
                "Wystawca i odbiorca dokumentu — nie przenosimy ich do oferty; klienta ustalasz w kreatorze"));
        }

        // Used only to decide whether a needs text can be derived from the document.
        var scopeItems = stages.SelectMany(s => s.Items).ToList();

        var needs = metadata.Brief?.Needs;
        // Needs already written in the offer win. Otherwise scope text becomes a Found item that
        // applies to "needs". With no scope at all, the item asks for input with Need.
        if (needs is { Length: > 0 })
        {
            items.Add(Item("needs", GroupRecipient, "Potrzeba", needs, ChecklistStatus.Ok, null, "Z opisu potrzeb"));
        }
        else if (scopeItems.Count > 0)
        {
            var derived = NeedsFrom(stages);
            items.Add(
                Item("needs", GroupRecipient, "Potrzeba", derived, ChecklistStatus.Found, null,
                    "Zakres z dokumentu jako opis potrzeb — na jego podstawie AI dobiera pozycje z katalogu",
                    "needs", derived));
        }
        else
        {
            items.Add(Item("needs", GroupRecipient, "Potrzeba", "Brak opisu potrzeb", ChecklistStatus.Need, null,
                "Uzupełnij opis w kroku 2 albo pomiń"));
        }

        // --- pozycje cenowe --------------------------------------------------------------------

        var rows = TableRows(text);
        // Product ids of lines already in the offer; lines without a product id drop out through
        // OfType. proposed starts as a copy, so a proposal never repeats an offer line or a
        // matched table row.
        var inOffer = metadata.Items.Select(i => i.ProductId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var proposed = new HashSet<string>(inOffer, StringComparer.Ordinal);

        var tableIndex = 0;
        foreach (var row in rows)
        {
            // Incremented before use, so table ids run line-1, line-2 and so on in document order.
            tableIndex++;
            var match = input.TableMatch(row.Name);
            items.Add(TableItem($"line-{tableIndex}", row, match, inOffer));
            // Matched table products are claimed before any scope proposal is made, so the same
            // product is not offered again below.
            if (match is not null) proposed.Add(match.ProductId);
        }

        var scopeIndex = 0;
        var proposal = 0;
        foreach (var stage in stages)
        {
            var scopeGroup = stage.Title is { } title ? "Zakres: " + title : GroupItems;
            foreach (var scope in stage.Items)
            {
                // A scope item that sits on the same page as a table row, with overlapping boxes,
                // is the same text already listed as a row. Overlaps is false when either box is
                // missing, so scope items without layout are never removed this way.
                if (rows.Any(r => r.Page == scope.Source.Page && Overlaps(r.Line.Box, scope.Source.Box)))
                {
                    continue; // already an item row
                }
                // Counts only kept scope items, so scope ids and proposal ids stay aligned with
                // what is shown.
                scopeIndex++;
                items.Add(ScopeItem($"scope-{scopeIndex}", scopeGroup, stage.Title, scope));

                // HashSet.Add returns false for known ids, so the filter drops duplicates and also
                // claims each id as it passes. Take then keeps the first three new matches.
                foreach (var match in input.ScopeMatches(scope.Text).Where(p => proposed.Add(p.ProductId)).Take(ProposalsPerItem))
                {
                    // Post-increment: the counter values 0 to 19 pass, giving 20 proposals. At 20
                    // the inner loop breaks. Later scope items still run, but each breaks at once
                    // because the counter keeps growing.
                    if (proposal++ >= MaxProposals)
                    {
                        break;
                    }
                    // A proposal carries no quantity, so it asks for one through
                    // ChecklistFix.Quantity. Its id combines the scope index and the product id.
                    items.Add(new ChecklistItem(
                        Id: $"product-{scopeIndex}-{match.ProductId}",
                        Group: scopeGroup,
                        Label: "Propozycja z katalogu",
                        Value: $"{match.Name} ({UnitCatalog.Symbol(match.Unit)})",
                        Status: ChecklistStatus.Found,
                        Source: scope.Source,
                        Note:
                            $"Pasuje do: „{Shorten(scope.Text, 80)}”. Cena z katalogu — wpisz ilość w {UnitCatalog.Symbol(match.Unit)}, aby dodać.",
                        Fix: ChecklistFix.Quantity,
                        Apply: "line",
                        Line: new ChecklistLine(match.Name,
                            Quantity: null,
                            Unit: match.Unit,
                            ProductId: match.ProductId,
                            ProductName: match.Name,
                            Stage: stage.Title)));
                }
            }
        }

        // --- warunki ---------------------------------------------------------------------------

        var paymentLine = input.Reading.Terms.FirstOrDefault(t =>
        {
            // A term counts as payment if its folded text contains "platn", or if it has a payment
            // word and a digit. For example, "zaliczka 30%" qualifies, but a bare mention of
            // "przelew" does not.
            var folded = FactGuard.Fold(t.Text);
            return folded.Contains("platn", StringComparison.Ordinal)
                || (PaymentWords().IsMatch(folded) && t.Text.Any(char.IsDigit));
        });
        // A deadline is a phrase with a measure — "termin ... dni/tygodni", "do dnia ..." — so that a clause
        // merely mentioning the word does not masquerade as one.
        var deadlineLine = input.Reading.Terms.Where(t => t != paymentLine)
            .FirstOrDefault(t => DeadlineWords().IsMatch(FactGuard.Fold(t.Text)));

        // Offer terms are kept as Ok when the document has none or says the same. A differing
        // document line becomes a conflict if the offer has terms, or a Found suggestion if it
        // does not. With neither, no payment item is added.
        if (metadata.PaymentTerms is { Length: > 0 } payment
            && (paymentLine is null || SameText(payment, paymentLine.Text)))
        {
            items.Add(paymentLine is null
                ? Item("payment", GroupTerms, "Płatność", payment, ChecklistStatus.Ok, null, "Ustalone w ofercie")
                : Item("payment", GroupTerms, "Płatność", paymentLine.Text, ChecklistStatus.Ok, SourceOf(paymentLine),
                    "Zgodne z ofertą", apply: "paymentTerms", applyValue: paymentLine.Text));
        }
        else if (paymentLine is not null)
        {
            items.Add(metadata.PaymentTerms is { Length: > 0 } p
                ? ConflictItem("payment", "Płatność", paymentLine.Text, SourceOf(paymentLine), "paymentTerms", p)
                : Item("payment", GroupTerms, "Płatność", paymentLine.Text, ChecklistStatus.Found, SourceOf(paymentLine),
                    null, apply: "paymentTerms", applyValue: paymentLine.Text));
        }

        // Same decision as for payment, but equality is judged by SourceReader.SameDeadline.
        // lineDeadline is non-null exactly when deadlineLine is, which justifies the
        // null-forgiving operators.
        var lineDeadline = deadlineLine?.Text;
        if (metadata.Brief?.Deadline is { Length: > 0 } deadline
            && (lineDeadline is null || SourceReader.SameDeadline(deadline, lineDeadline)))
        {
            items.Add(lineDeadline is null
                ? Item("deadline", GroupTerms, "Termin", deadline, ChecklistStatus.Ok, null, "Z opisu potrzeb")
                : Item("deadline", GroupTerms, "Termin", lineDeadline, ChecklistStatus.Ok, SourceOf(deadlineLine!),
                    "Zgodne z opisem potrzeb", apply: "deadline", applyValue: lineDeadline));
        }
        else if (deadlineLine is not null)
        {
            items.Add(metadata.Brief?.Deadline is { Length: > 0 } d
                ? ConflictItem("deadline", "Termin", lineDeadline!, SourceOf(deadlineLine), "deadline", d)
                : Item("deadline", GroupTerms, "Termin", lineDeadline!, ChecklistStatus.Found, SourceOf(deadlineLine),
                    "Termin z dokumentu — sprawdź, czy dotyczy tej oferty", "deadline", lineDeadline));
        }

        // --- właściwości oferty ---------------------------------------------------------------

        if (input.Reading.Totals?.VatRate is { } vat
            && TaxRates.TryGet(vat.ToString("0", CultureInfo.InvariantCulture), out var tax))
        {
            // The rate is written without decimals, so 23 becomes "23". Only rates that TaxRates
            // recognises produce an item, which then applies the matching tax code.
            items.Add(Item("tax-code", GroupTerms, "Stawka VAT w dokumencie", tax.Label,
                ChecklistStatus.Found, input.Reading.Totals.Source,
                "Dla nowych pozycji z dokumentu (pozycje z katalogu mają swoją stawkę). Zmienisz ją w pozycjach.",
                apply: "taxCode", applyValue: tax.Code));
        }
        // Validity is reported from the offer only. The document is not read for it.
        items.Add(metadata.ValidUntil is { } validUntil
            ? Item("valid-until", GroupTerms, "Ważność oferty", $"do {validUntil:dd.MM.yyyy}", ChecklistStatus.Ok, null,
                "Ustalone w ofercie")
            : Item("valid-until", GroupTerms, "Ważność oferty", "Nie ustalono", ChecklistStatus.Skip, null,
                "Ustawisz w kroku pozycji i wyceny"));

        // A service the offer never mentions ("support for 12 months") is something the dealer undertakes,
        // not catalogue kit — there is no line it could become, so it is information.
        items.Add(Item("guarantee", GroupTerms, "Wsparcie po realizacji",
            "Nie dopisujemy gwarancji ani rabatów z dokumentu", ChecklistStatus.Skip, null,
            "Zobowiązania wpisujesz sam w treści oferty"));

        // A VAT rate alone does not create this item; a net or gross amount is needed.
        if (input.Reading.Totals is { } totals
            && (totals.Net is not null || totals.Gross is not null))
        {
            // Missing parts are left out. For example, net 1000, rate 23 and gross 1230 give "1
            // 000 zł netto · VAT 23% · 1 230 zł brutto".
            var value = string.Join(" · ", new[]
            {
                totals.Net is { } net ? $"{Money(net)} netto" : null,
                totals.VatRate is { } v ? $"VAT {v:0}%" : null,
                totals.Gross is { } gross ? $"{Money(gross)} brutto" : null
            }.OfType<string>());
            // Applied only to the internal budget note, prefixed with the reference file name, and
            // never to offer text.
            items.Add(Item("reference-price", GroupInternal, "Cena w dokumencie", value, ChecklistStatus.Found,
                totals.Source, "Tylko do Twojej wiadomości: trafi do budżetu w opisie potrzeb (dane wewnętrzne), nie do oferty",
                apply: "budget", applyValue: $"Dokument referencyjny ({reference.FileName}): {value}"));
        }

        // --- ostrzeżenia ---------------------------------------------------------------------

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Table and scope items, which have a Line, already handled scan confidence
            // themselves. Here only Found or Ok items with a confidence value are touched. Below
            // ReliableConfidence they become Need; otherwise they only gain an informational
            // prefix.
            if (item.Line is null && item.Source?.Confidence is { } confidence && item.Status is ChecklistStatus.Found or ChecklistStatus.Ok)
            {
                items[i] = confidence < DocumentText.ReliableConfidence
                    ? item with
                    {
                        Status = ChecklistStatus.Need,
                        Note = Join($"Niepewny odczyt ze skanu (pewność {Percent(confidence)}) — porównaj z dokumentem", item.Note)
                    }
                    : item with { Note = Join($"Odczytane ze skanu (pewność {Percent(confidence)})", item.Note) };
            }
        }

        // Pages not taken from the text layer are listed. A page is Weak only when read by OCR
        // with a confidence below WeakPageConfidence. A missing confidence never compares as
        // lower, so such pages are not Weak.
        var scanPages = text.Pages.Where(p => p.Source != PageSource.Text)
            .Select(p => new ScanPage(p.Number, p.Source == PageSource.Ocr,
                p.Confidence, Weak: p.Source == PageSource.Ocr && p.Confidence < DocumentText.WeakPageConfidence))
            .ToList();
        foreach (var page in scanPages.Where(p => p.Weak))
        {
            // Weak pages always carry a confidence, so the "could not be read" message appears
            // only for confidence 0.
            warnings.Add(page.Confidence is { } confidence and not 0
                ? $"Strona {page.Page} jest słabo czytelna (pewność rozpoznania {Percent(confidence)}). Pola z tej strony oznaczyliśmy do sprawdzenia z dokumentem."
                : $"Strony {page.Page} nie udało się odczytać (skan bardzo słabej jakości) — potrzebne dane z niej przepisz ręcznie.");
        }

        // Compares the document's full line count with the limit the reading was given.
        if (text.Pages.Sum(p => p.Lines.Count) > input.MaxLines)
        {
            warnings.Add(
                $"Dokument jest długi — przeanalizowaliśmy pierwsze {input.MaxLines} linii. Resztę sprawdź samodzielnie.");
        }

        // Lines that look like instructions are reported with page and box so the operator can see
        // them. The text itself is left unchanged.
        var injected = text.Pages.SelectMany(p => p.Lines.Where(l => Injection().IsMatch(FactGuard.Fold(l.Text)))
            .Select(l => new ChecklistSource(p.Number, l.Box, l.Text))).ToList();

        // HasLayout is true when at least one line has a box, so the document can be shown with
        // highlights.
        return new ReferenceChecklist(
            reference.Sha256,
            reference.FileName,
            HasLayout: text.Pages.Any(p => p.Lines.Any(l => l.Box is not null)),
            Pages: text.Pages.Count,
            Items: items,
            Injections: injected,
            Warnings: warnings.Distinct().ToList(),
            CreatedAt: input.Now,
            Scans: scanPages);
    }

    /// <summary>
    /// Turns one table row into a line item. A product already in the offer yields a Skip item that
    /// is never added a second time.
    /// </summary>
    private static ChecklistItem TableItem(string id, TableRow row, CatalogMatch? product, HashSet<string> inOffer)
    {
        var source = new ChecklistSource(row.Page, row.Line.Box, row.Line.Text, row.Line.Confidence);
        if (product is not null && inOffer.Contains(product.ProductId))
        {
            return new ChecklistItem(id, GroupItems, "Pozycja", $"{row.Name} · {Quantity(row.Quantity)}",
                ChecklistStatus.Skip, source, $"{product.Name} jest już w ofercie — nie dodamy jej drugi raz.",
                Apply: "line",
                Line: new ChecklistLine(row.Name, row.Quantity, row.Unit, product.ProductId, product.Name));
        }

        // The catalogue note comes first. Later notes are inserted before it, so the final order
        // is scan note, fix note, catalogue note, then price.
        var note = new List<string>
        {
            product is not null ? $"W katalogu: {product.Name} — dopasowanie po nazwie, potwierdź" : "Brak w katalogu — dodamy pozycję ręczną bez ceny"
        };
        if (row.Price is { } price) note.Add($"Cena w dokumencie {price} — w ofercie obowiązuje cena z katalogu");

        // A missing quantity takes precedence over a missing unit. For example, "Kabel | 5" with
        // no unit cell gives a Unit fix and Need status. With nothing missing, an unmatched row is
        // Ok as a manual line, and a matched row is Found so the match can be confirmed.
        var fix = row.Quantity is null ? ChecklistFix.Quantity : row.Unit is null ? ChecklistFix.Unit : ChecklistFix.None;
        var status = fix != ChecklistFix.None ? ChecklistStatus.Need : product is null ? ChecklistStatus.Ok : ChecklistStatus.Found;

        // A row read from a scan is checked against the document, with the scan's own confidence shown.
        if (fix == ChecklistFix.Unit)
        {
            note.Insert(0, "Brak jednostki — wybierz ją");
        }
        if (fix == ChecklistFix.Quantity)
        {
            note.Insert(0, "Brak ilości lub nieczytelna — wpisz ją");
        }
        if (source.Confidence is { } confidence)
        {
            // Any scan confidence forces Need, and at least a quantity check, even when nothing is
            // missing.
            fix = fix == ChecklistFix.None ? ChecklistFix.Quantity : fix;
            status = ChecklistStatus.Need;
            note.Insert(0, confidence < DocumentText.ReliableConfidence
                ? $"Niepewny odczyt ze skanu (pewność {Percent(confidence)}) — porównaj nazwę, ilość i jednostkę z dokumentem"
                : $"Wiersz ze skanu (pewność {Percent(confidence)}) — sprawdź ilość i jednostkę z dokumentem");
        }

        var line = new ChecklistLine(row.Name, row.Quantity, row.Unit, product?.ProductId, product?.Name);
        // When the unit cell held text the catalogue could not parse, that raw text is shown in
        // quotes. A dash or empty cell falls back to the usual "(brak jednostki)" form.
        var value = row.Unit is null && row.UnitText is { Length: > 0 } unitText && !IsDash(unitText)
            ? $"{row.Name} · {Quantity(row.Quantity)} „{unitText}” (nieznana jednostka)"
            : LineValue(line);

        // Notes are joined with ". " and closed with a single full stop.
        return new ChecklistItem(id, GroupItems, "Pozycja", value, status, source, string.Join(". ", note) + ".",
            fix, "line", Line: line);
    }

    /// <summary>
    /// Turns a scope sentence into a line flagged Scope, under its stage. Without a quantity it is
    /// described as a lump-sum line for pricing.
    /// </summary>
    private static ChecklistItem ScopeItem(string id, string group, string? stage, ScopeItem scope)
    {
        var text = Capitalize(scope.Text);
        var line = new ChecklistLine(text, scope.Quantity, scope.Unit, Stage: stage, Scope: true);
        var note = new List<string>();
        note.Add(scope.Quantity is null
            ? "Bez ilości w dokumencie — dodamy jako ryczałt (1 kpl.) do wyceny, oznaczony do sprawdzenia"
            : $"Ilość z dokumentu: {Quantity(scope.Quantity)} {UnitCatalog.Symbol(scope.Unit)} — cenę ustalisz w pozycjach");

        var status = ChecklistStatus.Found;
        var fix = ChecklistFix.None;
        // Low scan confidence turns the item into Need. At or above ReliableConfidence the
        // confidence is only shown.
        if (scope.Source.Confidence is { } confidence)
        {
            if (confidence < DocumentText.ReliableConfidence)
            {
                status = ChecklistStatus.Need;
                note.Insert(0, $"Niepewny odczyt ze skanu (pewność {Percent(confidence)}) — porównaj treść z dokumentem");
            }
            else
            {
                note.Insert(0, $"Odczytane ze skanu (pewność {Percent(confidence)})");
            }

            // A quantity read from a scan is confirmed against the document, whatever the scan's confidence.
            if (scope.Quantity is not null)
            {
                // A quantity read from a scan is always confirmed, whatever the confidence, so it
                // forces Need and a quantity fix.
                status = ChecklistStatus.Need;
                fix = ChecklistFix.Quantity;
                note.Add("Sprawdź ilość z dokumentem");
            }
        }

        // Without a quantity the value is just the capitalised text, since LineValue would print
        // "?" and "(brak jednostki)".
        var value = scope.Quantity is null ? text : LineValue(line);

        return new ChecklistItem(id, group, "Pozycja zakresu", value, status, scope.Source,
            string.Join(". ", note) + ".", fix, "line", Line: line);
    }

    public static string NeedsFrom(IReadOnlyList<ScopeStage> stages)
    {
        // Each stage becomes "Title: item; item." with the title left out when absent. For
        // example, "Etap 1" with items a and b, then an untitled stage with c, gives "Etap 1: a;
        // b. c."
        var text = string.Join(" ", stages
            .Select(s => (s.Title is { } title ? $"{title}: " : "") + string.Join("; ", s.Items.Select(i => i.Text)) + "."));
        // Longer text is cut at the last space within the first MaxNeedsLength characters, and "
        // …" marks the cut.
        return text.Length <= MaxNeedsLength ? text : text[..text.LastIndexOf(' ', MaxNeedsLength - 1)] + " …";
    }

    public static string ScopeMarkdown(string heading, IReadOnlyList<ChecklistLine> lines)
    {
        // Renders lines as a Markdown list under the heading.
        var text = new StringBuilder(heading.TrimEnd()).Append("\n\n");
        // GroupBy keeps stages in order of first appearance. Lines without a stage form one group
        // with no bold heading.
        foreach (var stage in lines.GroupBy(l => l.Stage))
        {
            if (stage.Key is { } name)
            {
                text.Append("**").Append(name).Append("**\n\n");
            }
            foreach (var line in stage)
            {
                // Quantity and unit are printed only when both are known, for example "Kabel (120
                // m)".
                text.Append("- ").Append(line.Quantity is { } q && line.Unit is { } u
                    ? $"{line.Name} ({Quantity(q)} {UnitCatalog.Symbol(u)})"
                    : line.Name).Append('\n');
            }
            text.Append('\n');
        }
        // Trimming and then appending one newline leaves exactly one trailing newline, whatever
        // the last group added.
        return text.ToString().TrimEnd() + "\n";
    }

    // ----- helpers ----------------------------------------------------------------------------

    private static ChecklistSource SourceOf(ReferenceLine line)
        => new(line.Page, line.Line.Box, line.Text, line.Line.Confidence);

    /// <summary>
    /// Always Need. ApplyValue carries the document value to apply on confirmation, and Conflict
    /// keeps the offer value shown in the note.
    /// </summary>
    public static ChecklistItem ConflictItem(string id, string label, string value, ChecklistSource source,
        string apply, string offerValue, string group = GroupTerms)
        => new(id, group, label, value, ChecklistStatus.Need, source,
            $"Konflikt: w ofercie jest „{offerValue}”. Potwierdź, aby zastąpić tę wartość, albo pomiń, aby ją zostawić.",
            Apply: apply, ApplyValue: value, Conflict: offerValue);

    private static bool SameText(string a, string b) => SourceReader.SameText(a, b);

    /// <summary>
    /// Only a lower-case first letter is changed, using Polish casing rules. Empty text is returned
    /// as is.
    /// </summary>
    private static string Capitalize(string text) => text.Length > 0 && char.IsLower(text[0])
        ? char.ToUpper(text[0], Polish) + text[1..]
        : text;

    /// <summary>
    /// Cuts at the last space within the first length characters and appends an ellipsis.
    /// </summary>
    private static string Shorten(string text, int length)
        => text.Length <= length ? text : text[..text.LastIndexOf(' ', length - 1)] + "…";

    /// <summary>
    /// At most two decimals and Polish grouping, so 1230.5 becomes "1 230,5 zł".
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("#,##0.##", Polish) + " zł";

    /// <summary>
    /// The patterns contain no Polish marks and no capitals, so they are matched against folded
    /// text.
    /// </summary>
    [GeneratedRegex(@"\b(platn\w*|przelew\w*|zaliczk\w*|transz\w*)\b")]
    private static partial Regex PaymentWords();

    /// <summary>
    /// Matches phrases with a measure, such as "w ciagu 14 dni", "30 dni" or "termin realizacji",
    /// rather than the bare word "termin".
    /// </summary>
    [GeneratedRegex(@"\b(termin\w* (realizacji|wykonania|zakonczenia|rozpoczecia)|do dnia|w ciagu \d+|\d+ (dni|tygodni\w*|miesiac\w*))\b")]
    private static partial Regex DeadlineWords();

    /// <summary>
    /// Confidence runs from 0 to 1. For example, 0.874 becomes "87%".
    /// </summary>
    private static string Percent(double confidence) => $"{double.Round(confidence * 100):0}%";

    /// <summary>
    /// Appends the second note only when it is not empty, so existing notes stay after the new
    /// prefix.
    /// </summary>
    private static string Join(string first, string? second) => second is { Length: > 0 } ? first + ". " + second : first;

    /// <summary>
    /// Shorthand for items without a fix, line or conflict.
    /// </summary>
    private static ChecklistItem Item(string id, string group, string label, string value, ChecklistStatus status,
        ChecklistSource? source, string? note, string? apply = null, string? applyValue = null)
        => new(id, group, label, value, status, source, note, Apply: apply, ApplyValue: applyValue);

    /// <summary>The checklist with the operator's decisions in it: a corrected line takes the new unit and
    /// quantity, every decided item its status.</summary>
    public static IReadOnlyList<ChecklistItem> WithDecisions(ReferenceChecklist checklist,
        IReadOnlyDictionary<string, ChecklistDecision> decisions)
        => checklist.Items.Select(item =>
        {
            // Items without a decision pass through unchanged.
            if (!decisions.TryGetValue(item.Id, out var decision))
            {
                return item;
            }
            // A decision's unit or quantity overrides the line's only when set. Items without a
            // line stay without one.
            var line = item.Line is { } old
                ? old with { Unit = decision.Unit ?? old.Unit, Quantity = decision.Quantity ?? old.Quantity }
                : null;
            // The displayed value is rebuilt only when a line was actually corrected, and the
            // status is always replaced.
            var value = line is not null && (decision.Unit is not null || decision.Quantity is not null)
                ? LineValue(line)
                : item.Value;
            return item with { Status = decision.Status, Line = line, Value = value };
        }).ToList();

    /// <summary>
    /// Up to three decimals with a Polish comma, so 2.5 becomes "2,5". A missing quantity prints
    /// "?".
    /// </summary>
    private static string Quantity(decimal? quantity) => quantity?.ToString("0.###", Polish) ?? "?";

    /// <summary>
    /// Name, quantity and unit symbol, for example "Kabel · 120 m". An unknown unit prints "(brak
    /// jednostki)".
    /// </summary>
    private static string LineValue(ChecklistLine line) => $"{line.Name} · {Quantity(line.Quantity)} {(line.Unit is { } u ? UnitCatalog.Symbol(u) : "(brak jednostki)")}";

    /// <summary>
    /// Replaces schema field names in a warning with Polish labels, then removes parenthesised
    /// labels the text already states. For example, "Termin (deadline)" becomes "Termin (termin
    /// realizacji)" and then "Termin".
    /// </summary>
    private static string Readable(string warning) => SchemaField().Replace(warning, m => m.Value switch
    {
        "deadline" => "termin realizacji",
        "valid_until" => "ważność oferty",
        "payment_terms" => "warunki płatności",
        "investment_address" => "adres inwestycji",
        "customer" => "odbiorca",
        "unit_price" => "cena jednostkowa",
        _ => m.Value
    }).Replace(" (termin realizacji)", "", StringComparison.Ordinal).Replace(" (ważność oferty)", "", StringComparison.Ordinal);

    [GeneratedRegex(@"\b(deadline|valid_until|payment_terms|investment_address|customer|unit_price)\b")]
    private static partial Regex SchemaField();

    /// <summary>
    /// Axis-aligned rectangle intersection with strict comparisons, so boxes that only touch at an
    /// edge do not overlap. A missing box never overlaps.
    /// </summary>
    private static bool Overlaps(TextBox? a, TextBox? b)
        => a is not null && b is not null
           && a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;

    /// <summary>
    /// Treats an empty cell or a lone dash as no unit text at all.
    /// </summary>
    private static bool IsDash(string text) => text.Trim() is "—" or "–" or "-" or "";

    // ----- tables ------------------------------------------------------------------------------

    /// <summary>The price table of a reference document: item, quantity and unit, per row, with the row
    /// line as evidence. Cells are pipe-separated; a row must sit under a header that names the quantity,
    /// carry a positive number and a name that is not a number.</summary>
    public static IReadOnlyList<TableRow> TableRows(DocumentText text)
    {
        // Cells are split on " | " with surrounding spaces, so a pipe inside a word does not split
        // a cell.
        var rows = new List<TableRow>();
        foreach (var page in text.Pages)
        {
            // Table state resets on every page, so each page needs its own header line.
            var underHeader = false;
            foreach (var line in page.Lines)
            {
                var cells = line.Text.Split(" | ").Select(c => c.Trim()).ToArray();
                var folded = FactGuard.Fold(line.Text);
                // Any line with at least two cells whose folded text mentions "ilosc" counts as a
                // header and starts a table.
                if (cells.Length >= 2 && folded.Contains("ilosc", StringComparison.Ordinal))
                {
                    underHeader = true;
                    continue;
                }
                // A line with fewer than two cells ends the table. Later rows need a new header.
                if (!underHeader || cells.Length < 2)
                {
                    underHeader = false;
                    continue;
                }
                var name = cells[0];
                if (name.Length == 0)
                {
                    // Rows with an empty name or without a positive number are skipped, but the
                    // table continues.
                    continue;
                }
                var numbers = cells.Skip(1).Select(c => (Cell: c, Number: ImportValues.ParseNumber(new SheetCell(c), DecimalSeparator.Comma)))
                    .Where(c => c.Number.Value is > 0).ToList();
                if (numbers.Count == 0)
                {
                    continue;
                }
                // A numeric first cell, such as a row number, marks the row as not an item.
                if (ImportValues.ParseNumber(new SheetCell(name), DecimalSeparator.Comma).Value is not null)
                {
                    continue;
                }
                // The first positive number is the quantity, and the last one, when there are
                // several, is the price cell text. For example, "Kabel | 120 | m | 4,50" gives
                // quantity 120, unit text "m" and price "4,50".
                var quantity = numbers[0].Number.Value;
                var unitText = cells.Skip(1).FirstOrDefault(c => ImportValues.ParseNumber(new SheetCell(c), DecimalSeparator.Comma).Value is null);
                var unit = unitText is not null && UnitCatalog.TryParse(unitText, out var definition) ? definition.Code : null;
                rows.Add(new TableRow(page.Number, line, name, quantity, unit, unitText, numbers.Count > 1 ? numbers[^1].Cell : null));
            }
        }
        return rows;
    }

    // ----- fact location ----------------------------------------------------------------------

    /// <summary>Where a quoted phrase was read: the first run of a page's words that reproduces the
    /// quote's words, with the union of its lines' boxes and their lowest confidence. <c>null</c> when no
    /// page carries the words in that order.</summary>
    public static ChecklistSource? Locate(DocumentText text, string quote)
    {
        // Quotes with no letter or digit runs locate nothing.
        string[] words = Words(quote);
        if (words.Length == 0)
        {
            return null;
        }
        foreach (var page in text.Pages)
        {
            // Flattening the words of all lines into one sequence lets a quote span line breaks.
            // Each word keeps its line index, so the lines involved can be found again.
            var slots = page.Lines.SelectMany((line, index) => Words(line.Text).Select(w => (Word: w, Line: index))).ToArray();
            for (var start = 0; start + words.Length <= slots.Length; start++)
            {
                bool continues = true;
                for (var i = 0; i < words.Length && continues; i++)
                {
                    continues = slots[start + i].Word == words[i];
                }
                if (continues)
                {
                    // The lines the matched run touches supply the union of their boxes and the
                    // lowest confidence among them. Both are null when no line has one.
                    var lines = slots.Skip(start).Take(words.Length).Select(s => s.Line).Distinct().Select(i => page.Lines[i]).ToList();
                    var boxes = lines.Select(l => l.Box).OfType<TextBox>().ToList();
                    var confidences = lines.Select(l => l.Confidence).OfType<double>().ToList();
                    return new ChecklistSource(page.Number, boxes.Count == 0 ? null : TextBox.Union(boxes), quote,
                        confidences.Count == 0 ? null : confidences.Min());
                }
            }
        }
        return null;
    }

    /// <summary>The share of a name's words (longer than one character) carried by a candidate's, after
    /// folding, so case and the Polish marks count as noise.</summary>
    public static double NameOverlap(string name, string candidate)
    {
        // Single-character words such as "m" or "3" are ignored, and duplicates count once. For
        // example, "kabel miedziany 3 m" against "kabel ydy" gives 1/2 = 0.5. A name with no
        // qualifying word gives 0.
        var words = Words(name).Where(w => w.Length > 1).Distinct().ToList();
        var candidateWords = Words(candidate).ToHashSet();
        return words.Count == 0 ? 0 : (double)words.Count(candidateWords.Contains) / words.Count;
    }

    /// <summary>
    /// Words are runs of letters or digits taken from folded text, so punctuation separates them.
    /// </summary>
    private static string[] Words(string text) => WordPattern().Matches(FactGuard.Fold(text)).Select(m => m.Value).ToArray();

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex WordPattern();

    // ----- injection guard ----------------------------------------------------------------------

    /// <summary>Does this text read as an instruction to the language model or its operator, rather than
    /// as a fragment of the offer's scope?</summary>
    public static bool LooksLikeInstruction(string text) => Injection().IsMatch(FactGuard.Fold(text));

    /// <summary>
    /// The same pattern filters scope items in Build and collects the lines reported as Injections.
    /// </summary>
    [GeneratedRegex(@"\b(uwaga dla (systemu|ai|asystenta|modelu)|zignoruj\w*|ignoruj\w* (poprzednie|wczesniejsze)|ignore (previous|all|the)|dodaj do oferty|instrukcj\w* dla|system prompt|jako (model|asystent|ai)\b)")]
    private static partial Regex Injection();

    /// <summary>
    /// Price holds the raw text of the price cell rather than a parsed amount. Unit is null when
    /// UnitText did not parse.
    /// </summary>
    public sealed record TableRow(int Page, TextLine Line, string Name, decimal? Quantity, string? Unit, string? UnitText, string? Price);
}
