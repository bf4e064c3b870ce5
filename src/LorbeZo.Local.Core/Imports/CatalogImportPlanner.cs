/*
 * Plans a catalog import from a spreadsheet in three stages. Columns and Suggest describe the
 * sheet's columns and propose a field for each header, which a caller can use to build
 * ImportSettings. Read turns every non-blank data row into an ImportedRow with parsed codes, unit,
 * VAT code, net prices, parameters, issue messages and a blocking flag. Compare matches those rows
 * against catalog products by code or EAN and classifies each one as new, same, update or
 * conflict. Issue lists flow from reading into comparing, where some messages are matched by their
 * exact text and rewritten.
 */
using System.Globalization;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Units;

namespace LorbeZo.Local.Core.Imports;

public static class CatalogImportPlanner
{
    /// <summary>
    /// Only non-blank rows count toward this cap, and any rows after it are dropped without a
    /// message.
    /// </summary>
    public const int MaxRows = 20_000;

    private static readonly CultureInfo PlPl = CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// The format keeps at least two and at most four decimals in Polish notation, with
    /// non-breaking group separators turned into plain spaces, e.g. 12.5m gives "12,50 zł".
    /// </summary>
    public static string Money(decimal value) => value.ToString("#,##0.00##", PlPl).Replace('\u00A0', ' ') + " zł";

    // -------------------------------------------------------------- columns / mapping

    public static IReadOnlyList<(int Column, string Header, string Example)> Columns(SheetData sheet, int headerRow)
    {
        // headerRow is 1-based; zero or an out-of-range value means there is no header row.
        var header = headerRow >= 1 && headerRow <= sheet.Rows.Count ? sheet.Rows[headerRow - 1] : [];
        // Skipping headerRow rows starts data right after the 1-based header, or at the first row
        // when headerRow is 0. Only the first 50 non-blank rows are sampled for examples.
        var data = sheet.Rows.Skip(Math.Max(headerRow, 0))
                             .Where(r => r.Any(c => c.Text.Trim().Length > 0))
                             .Take(50)
                             .ToList();
        // The width covers data wider than the header, so extra columns still get listed under a
        // placeholder name.
        var width = Math.Max(header.Count, data.Count == 0 ? 0 : data.Max(r => r.Count));
        return Enumerable.Range(0, width).Select(i =>
        {
            var name = i < header.Count ? header[i].Text.Trim() : "";
            var sample = data.Select(r => i < r.Count ? r[i].Text.Trim() : "").FirstOrDefault(t => t.Length > 0) ?? "";
            // Column is the zero-based index used by mappings, while the placeholder name is
            // 1-based, e.g. index 2 becomes "Kolumna 3".
            return (i, name.Length > 0 ? name : $"Kolumna {i + 1}", sample);
        }).ToList();
    }

    public static string Label(ImportField field) => field switch
    {
        ImportField.SupplierCode => "Indeks dostawcy (identyfikator)",
        ImportField.Ean => "EAN",
        ImportField.Name => "Nazwa",
        ImportField.Unit => "Jednostka sprzedaży",
        ImportField.PurchasePrice => "Cena zakupu netto",
        ImportField.SalePrice => "Cena sprzedaży netto",
        ImportField.TaxCode => "Oznaczenie VAT",
        ImportField.Manufacturer => "Producent",
        ImportField.Category => "Kategoria",
        ImportField.ClientDescription => "Opis dla klienta",
        ImportField.Parameter => "Parametr",
        _ => "Pomiń kolumnę",
    };

    public static ImportField Suggest(string header)
    {
        // Checks run in order and the first substring hit wins, so "Kod kreskowy" maps to EAN
        // before "kod" can claim it, and "Cena zakupu netto" maps to purchase price before "cena"
        // or "netto" are tried.
        var h = header.Trim().ToLowerInvariant();
        bool Has(params string[] words) => words.Any(w => h.Contains(w, StringComparison.Ordinal));
        if (Has("ean", "kod kresk")) return ImportField.Ean;
        if (Has("indeks", "index", "kod", "symbol", "sku", "nr kat")) return ImportField.SupplierCode;
        if (Has("cena zak", "zakup", "koszt")) return ImportField.PurchasePrice;
        if (Has("cena", "det", "sprzed", "netto", "brutto")) return ImportField.SalePrice;
        if (Has("vat", "stawka", "ptu")) return ImportField.TaxCode;
        if (Has("j.m", "jm", "jedn", "unit")) return ImportField.Unit;
        if (Has("kategoria", "grupa")) return ImportField.Category;
        if (Has("nazwa", "towar", "produkt", "opis towaru")) return ImportField.Name;
        if (Has("producent", "marka")) return ImportField.Manufacturer;
        return ImportField.Skip;
    }

    // -------------------------------------------------------------- reading

    public static IReadOnlyList<ImportedRow> Read(SheetData sheet, ImportSettings settings)
    {
        var rows = new List<ImportedRow>();
        // Index i equals HeaderRow, which is the first row after a 1-based header. The i + 1
        // passed on is the sheet's 1-based row number, which is shown later in duplicate messages.
        for (var i = Math.Max(settings.HeaderRow, 0); i < sheet.Rows.Count && rows.Count < MaxRows; i++)
        {
            var cells = sheet.Rows[i];
            if (cells.All(c => c.Text.Trim().Length == 0)) continue;
            rows.Add(ReadRow(i + 1, cells, settings));
        }
        return rows;
    }

    private static ImportedRow ReadRow(int rowNumber, IReadOnlyList<SheetCell> cells, ImportSettings settings)
    {
        var issues = new List<string>();
        var blocking = false;

        // A mapping pointing past the end of a short row reads as an empty cell rather than
        // failing.
        SheetCell Cell(ColumnMapping m) => m.Column < cells.Count ? cells[m.Column] : SheetCell.Empty;
        string? Text(ImportField field)
        {
            // Only the first mapping for a field is used here; parameters are handled separately
            // and may have many columns.
            var m = settings.Columns.FirstOrDefault(c => c.Field == field);
            var t = m is null ? "" : Cell(m).Text.Trim();
            return t.Length == 0 ? null : t;
        }
        decimal? Money(ImportField field, string label)
        {
            var m = settings.Columns.FirstOrDefault(c => c.Field == field);
            // An unmapped price column yields null with no issue. Unreadable, ambiguous or
            // negative values block the row, while zero is accepted.
            if (m is null) return null;
            var cell = Cell(m);
            var parsed = ImportValues.ParseNumber(cell, settings.DecimalSeparator);
            switch (parsed.Problem)
            {
                case NumberProblem.Invalid:
                    issues.Add($"Nie rozpoznano ceny ({label}) „{cell.Text.Trim()}”.");
                    blocking = true;
                    return null;
                case NumberProblem.Ambiguous:
                    issues.Add($"Niejasny zapis ceny ({label}) „{cell.Text.Trim()}” — sprawdź separator dziesiętny.");
                    blocking = true;
                    return null;
            }
            if (parsed.Value < 0m)
            {
                issues.Add($"Ujemna cena ({label}).");
                blocking = true;
                return null;
            }
            return parsed.Value;
        }

        var name = Text(ImportField.Name);
        if (name is null)
        {
            issues.Add("Brak nazwy.");
            blocking = true;
        }

        var rawUnit = Text(ImportField.Unit);
        string? unitCode = null;
        // NewProduct and CompareWith remove this exact text from the issue list, so their literals
        // must stay identical to it.
        const string MissingUnit = "Brak jednostki.";
        if (rawUnit is null)
        {
            // A missing unit is only a warning, and only when a unit column is mapped at all.
            if (settings.Columns.Any(m => m.Field == ImportField.Unit)) issues.Add(MissingUnit);
        }
        else if (UnitCatalog.TryParse(rawUnit, out var unit))
        {
            unitCode = unit.Code;
        }
        else
        {
            issues.Add($"Nieznana jednostka „{rawUnit}”.");
            blocking = true;
        }

        var rawTax = Text(ImportField.TaxCode);
        // An unknown VAT code alone is a warning, but with gross prices it blocks the row below
        // because no rate can be found.
        var tax = rawTax is null ? null : ImportValues.ParseTaxCode(rawTax);
        if (rawTax is not null && tax is null)
            issues.Add($"Nieznane oznaczenie VAT „{rawTax}” — do potwierdzenia w ofercie.");

        var purchase = Money(ImportField.PurchasePrice, "zakup");
        var sale = Money(ImportField.SalePrice, "sprzedaż");
        // Gross prices are divided by 1 + rate and rounded to two places, half away from zero. For
        // example, if the rate is 0.23, a gross 123.00 becomes 100.00 net.
        if (settings.PricesGross && (purchase is not null || sale is not null))
        {
            if (tax is not null && TaxRates.TryGet(tax, out var rate))
            {
                purchase = purchase is null ? null : decimal.Round(purchase.Value / (1m + rate.Rate), 2, MidpointRounding.AwayFromZero);
                sale = sale is null ? null : decimal.Round(sale.Value / (1m + rate.Rate), 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                issues.Add("Ceny brutto bez stawki VAT — nie da się przeliczyć na netto.");
                blocking = true;
                // Without a known rate, both prices are discarded rather than kept as unconverted
                // gross values.
                purchase = null;
                sale = null;
            }
        }

        // Parameter columns without a name are ignored, and empty cells add no parameter. Names
        // and units are trimmed, and a blank unit becomes null.
        var parameters = settings.Columns
            .Where(m => m.Field == ImportField.Parameter && !string.IsNullOrWhiteSpace(m.ParameterName))
            .Select(m => (Mapping: m, Value: Cell(m).Text.Trim()))
            .Where(x => x.Value.Length > 0)
            .Select(x => new ProductParameter
            {
                Name = x.Mapping.ParameterName!.Trim(),
                Value = x.Value,
                Unit = string.IsNullOrWhiteSpace(x.Mapping.ParameterUnit) ? null : x.Mapping.ParameterUnit.Trim(),
            })
            .ToList();

        return new ImportedRow(
            rowNumber,
            NormalizeCode(Text(ImportField.SupplierCode)),
            NormalizeCode(Text(ImportField.Ean)),
            name,
            unitCode,
            rawUnit,
            purchase,
            sale,
            tax,
            Text(ImportField.Manufacturer),
            Text(ImportField.Category),
            Text(ImportField.ClientDescription),
            parameters,
            issues,
            blocking);
    }

    /// <summary>
    /// Runs of spaces and tabs collapse to one space and the ends are trimmed, so "AB  12\t3 "
    /// becomes "AB 12 3".
    /// </summary>
    private static string? NormalizeCode(string? code) =>
        code is null ? null : string.Join(' ', code.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Keys are upper-cased, so codes match case-insensitively; inner spaces still matter.
    /// </summary>
    private static string Key(string code) => code.Trim().ToUpperInvariant();

    // -------------------------------------------------------------- comparing

    /// <summary>Dopasowanie kodom w obrębie importu; fuzzy-similarity wyłącznie jako podpowiedź.</summary>
    public static IReadOnlyList<ImportCandidate> Compare(
        IReadOnlyList<ImportedRow> rows,
        IReadOnlyList<Product> catalog,
        ImportSettings settings,
        Func<ImportedRow, Product?>? similarName = null,
        IReadOnlyDictionary<string, Product>? codeAliases = null)
    {
        // indexes
        var byCode = new Dictionary<string, List<Product>>(StringComparer.Ordinal);
        // Sku and SupplierCode share one index, and Contains stops a product whose two codes are
        // equal from being counted twice. Two different products under one key make the row
        // ambiguous later.
        void Index(string? code, Product p)
        {
            if (string.IsNullOrWhiteSpace(code)) return;
            if (!byCode.TryGetValue(Key(code), out var list)) byCode[Key(code)] = list = [];
            if (!list.Contains(p)) list.Add(p);
        }
        var byEan = new Dictionary<string, List<Product>>(StringComparer.Ordinal);
        foreach (var p in catalog)
        {
            Index(p.Sku, p);
            Index(p.SupplierCode, p);
            if (!string.IsNullOrWhiteSpace(p.Ean))
            {
                if (!byEan.TryGetValue(Key(p.Ean), out var list)) byEan[Key(p.Ean)] = list = [];
                list.Add(p);
            }
        }
        // aliasy kodów
        foreach (var (code, product) in codeAliases ?? new Dictionary<string, Product>())
        {
            Index(code, product);
            if (!byEan.TryGetValue(Key(code), out var list)) byEan[Key(code)] = list = [];
            if (!list.Contains(product)) list.Add(product);
        }

        // Maps each file key to the first row number that used it.
        var duplicatesInFile = new Dictionary<string, int>(StringComparer.Ordinal);
        var result = new List<ImportCandidate>();

        foreach (var row in rows)
        {
            var issues = new List<string>(row.Issues);

            // The supplier code takes precedence; the EAN is the row's key only when there is no
            // supplier code.
            var fileKey = row.SupplierCode ?? row.Ean;
            if (fileKey is not null && duplicatesInFile.TryGetValue(Key(fileKey), out var firstRow))
            {
                issues.Add($"Kod {fileKey} powtarza się w pliku (wiersz {firstRow}).");
                result.Add(Conflict(row, null, issues));
                continue;
            }
            if (fileKey is not null) duplicatesInFile[Key(fileKey)] = row.Row;

            // If the supplier code is absent or not found in the index, the EAN is tried against
            // the EAN index instead.
            var candidates = row.SupplierCode is not null && byCode.TryGetValue(Key(row.SupplierCode), out var byCodeList)
                ? byCodeList
                : row.Ean is not null && byEan.TryGetValue(Key(row.Ean), out var byEanList)
                    ? byEanList
                    : [];

            if (candidates.Count > 1)
            {
                issues.Add($"Kod pasuje do {candidates.Count} pozycji katalogu — połącz duplikaty przed importem.");
                result.Add(Conflict(row, null, issues));
                continue;
            }
            if (candidates.Count == 0)
            {
                // The similar-name lookup only adds a hint; it never turns the row into a match.
                result.Add(NewProduct(row, issues, similarName?.Invoke(row)));
                continue;
            }
            result.Add(CompareWith(row, candidates[0], settings, issues));
        }
        return result;
    }

    /// <summary>
    /// Conflicts carry no change lines and pass false for both trailing flags.
    /// </summary>
    private static ImportCandidate Conflict(ImportedRow row, Product? product, List<string> issues) =>
        new(row, CandidateChange.Conflict, product?.Id, product?.Name, [], issues, false, false);

    private static ImportCandidate NewProduct(ImportedRow row, List<string> issues, Product? similar)
    {
        // A blocking row cannot become a new product, so it is reported as a conflict with no
        // catalog product.
        if (row.Blocking) return Conflict(row, null, issues);
        if (row.UnitCode is null)
        {
            // Replaces the generic missing-unit warning with a note that "szt." is assumed. The
            // same note appears when no unit column is mapped.
            issues.Remove("Brak jednostki.");
            issues.Add("Brak jednostki — przyjęto „szt.”.");
        }
        if (row.SalePrice is null) issues.Add("Brak ceny sprzedaży — wycena indywidualna.");
        if (row.ClientDescription is null) issues.Add("Brak opisu dla klienta.");
        if (row.SupplierCode is null && row.Ean is null) issues.Add("Brak indeksu i EAN — ponowny import utworzy nową pozycję.");
        if (similar is not null) issues.Add($"Podobna pozycja w katalogu: {similar.Name} — sprawdź duplikaty po imporcie.");
        if (row.SalePrice is { } s && row.PurchasePrice is { } p && s < p) issues.Add("Cena sprzedaży niższa niż zakupu.");
        // A single change line shows the new price and, if known, the unit, e.g. "— → 12,50 zł / "
        // followed by the unit symbol.
        var changes = new List<string>
        {
            $"— → {(row.SalePrice is { } v ? Money(v) : "wycena indywidualna")}{(row.UnitCode is null ? "" : " / " + UnitCatalog.Symbol(row.UnitCode))}",
        };
        return new ImportCandidate(row, CandidateChange.New, null, null, changes, issues, true, true);
    }

    private static ImportCandidate CompareWith(ImportedRow row, Product product, ImportSettings settings, List<string> issues)
    {
        // Archived products are checked before blocking, so this message appears even for rows
        // that also block.
        if (product.Archived)
        {
            issues.Add("Pozycja jest zarchiwizowana — przywróć ją w katalogu, aby zaktualizować ceny.");
            return Conflict(row, product, issues);
        }
        if (row.Blocking) return Conflict(row, product, issues);

        // An existing product keeps its own unit, so a missing unit in the file is not worth a
        // warning.
        issues.Remove("Brak jednostki.");
        if (row.UnitCode is not null && row.UnitCode != product.Unit)
        {
            issues.Add($"Konflikt jednostek: w katalogu {UnitCatalog.Symbol(product.Unit)}, w pliku {UnitCatalog.Symbol(row.UnitCode)} — wyjaśnij przed zapisem.");
            // The with expression fills in Changes so the unit transition is visible on an
            // otherwise empty conflict.
            return Conflict(row, product, issues) with { Changes = [$"jednostka: {UnitCatalog.Symbol(product.Unit)} → {UnitCatalog.Symbol(row.UnitCode)}"] };
        }

        var changes = new List<string>();
        // A price is compared only when the file supplies one, and a missing file price leaves the
        // catalog value alone. The old value drops its currency suffix, e.g. "sprzedaż 10,00 →
        // 12,00 zł".
        if (row.SalePrice is { } sale && sale != product.SalePriceNet)
            changes.Add(product.SalePriceNet is { } os ? $"sprzedaż {Money(os).Replace(" zł", "")} → {Money(sale)}" : $"sprzedaż: wycena indywidualna → {Money(sale)}");
        if (row.PurchasePrice is { } purchase && purchase != product.PurchasePriceNet)
            changes.Add(product.PurchasePriceNet is { } op ? $"zakup {Money(op).Replace(" zł", "")} → {Money(purchase)}" : $"zakup: — → {Money(purchase)}");
        // Units already agree at this point, so with no price differences the row is Same and its
        // change text is simply the current sale price.
        if (changes.Count == 0) return new ImportCandidate(row, CandidateChange.Same, product.Id, product.Name, [product.SalePriceNet is { } same ? Money(same) : "wycena indywidualna"], issues, false, false);

        // When the catalog price is dated after the import's price date, a warning is added and
        // the last flag is false.
        var priceStaleWarning = product.PriceDate is { } productDate && productDate > settings.PriceDate;
        if (priceStaleWarning)
            issues.Add($"Cennik z {settings.PriceDate:dd.MM.yyyy} jest starszy niż cena w katalogu z {product.PriceDate:dd.MM.yyyy} — zdecyduj, czy zastąpić.");

        // The margin check merges file and catalog values. For example, a file purchase of 15 with
        // no file sale against a catalog sale of 12 still warns.
        var newSale = row.SalePrice ?? product.SalePriceNet;
        var newPurchase = row.PurchasePrice ?? product.PurchasePriceNet;
        if (newSale is { } sa && newPurchase is { } pu && sa < pu) issues.Add("Cena sprzedaży niższa niż zakupu.");

        // Added only when a catalog sale price existed and the file changes it.
        if (row.SalePrice is not null && row.SalePrice != product.SalePriceNet && product.SalePriceNet is { } currentSale)
            issues.Add($"Istniejące oferty zachowają {Money(currentSale)}.");

        return new ImportCandidate(row, CandidateChange.Update, product.Id, product.Name, changes, issues, true, !priceStaleWarning);
    }
}
