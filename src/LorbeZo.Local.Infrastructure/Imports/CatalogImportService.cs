/*
 * Imports a supplier spreadsheet into the product catalogue in stages. UploadAsync parses the
 * file, stores it and creates a Draft record. ColumnsAsync proposes a column mapping, AnalyzeAsync
 * previews the outcome, and ApplyAsync writes the approved rows and marks the record Applied.
 * Every stage after upload re-reads the stored file through LoadDraftAsync, so no parsed data is
 * kept between calls. Preview and apply share one private analysis that matches rows by code,
 * alias and, in preview only, full-text name search. Each created or repriced product gets a
 * change record holding its version after the import, which UndoAsync compares to decide whether
 * to delete, restore, archive or only add a note.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Imports;
using LorbeZo.Local.Infrastructure.Data;

namespace LorbeZo.Local.Infrastructure.Imports;

/// <summary>
/// Updates the product catalogue from a supplier price list.
///
/// Two steps: <see cref="AnalyzeAsync"/> only READS, so showing the result to the
/// person can never have touched the catalogue; <see cref="ApplyAsync"/> then writes
/// the approved candidates. Both analyse what was uploaded.
///
/// Matching by supplier code looks at the SKU, supplier code, EAN and remembered
/// code aliases alike (CatalogImportPlanner.Compare).
///
/// All approved rows are written in one transaction; a failure rolls back the whole import.
/// </summary>
public sealed class CatalogImportService
{
    /// <summary>
    /// Shared by every JSON value this class stores or reads back: settings, mappings, summary
    /// counts and price snapshots. It uses web defaults (camel-case names, case-insensitive
    /// reading) and writes enums as names. Changing it changes how rows already in the database are
    /// read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Each method opens its own short-lived context from the factory. The service therefore holds
    /// no tracked state between calls.
    /// </summary>
    private readonly IDbContextFactory<LorbeZoDbContext> factory;
    private readonly DataPaths paths;
    private readonly TimeProvider clock;

    public CatalogImportService(
        IDbContextFactory<LorbeZoDbContext> factory,
        DataPaths paths,
        TimeProvider clock)
    {
        this.factory = factory;
        this.paths = paths;
        this.clock = clock;
    }

    /// <summary>Stores the file where apply can pick it up again later.</summary>
    public async Task<ImportDraft> UploadAsync(
        string fileName,
        byte[] content,
        CancellationToken cancellationToken)
    {
        // Drops any directory part of the uploaded name. Only the bare file name is used for the
        // stored copy's extension and for the import record.
        var safeName = Path.GetFileName(fileName);
        // Parsing before anything is written means an unreadable file leaves neither a folder nor
        // a record behind.
        var sheets = SpreadsheetReader.Read(content, safeName);
        // All is also true for an empty sheet list, so a file with no sheets is rejected the same
        // way as one whose sheets have no rows.
        if (sheets.All(s => s.Rows.Count == 0))
            throw new DomainValidationException(new Dictionary<string, string[]>
            {
                ["file"] = ["Plik nie zawiera danych."],
            });

        // The import id doubles as the folder name. LoadDraftAsync later finds the file by that
        // id.
        var id = Ids.Import();
        var folder = Path.Combine(paths.ImportsRoot, id);
        Directory.CreateDirectory(folder);
        // The copy is always named "source" plus the lower-cased original extension.
        // LoadDraftAsync looks it up by the pattern "source.*", and the reader still receives the
        // original name from the record.
        await File.WriteAllBytesAsync(
            Path.Combine(folder, "source" + Path.GetExtension(safeName).ToLowerInvariant()),
            content,
            cancellationToken);

        // A lower-case hex SHA-256 of the exact bytes. Identical files give identical hashes
        // whatever their names.
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content));

        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        // Finds the most recent earlier import of the same bytes that is still Applied. Its
        // summary is returned with the draft so the caller can show that this file has already
        // gone in; undone imports are not counted.
        var same = await db.CatalogImports
            .Where(i => i.FileSha256 == hash && i.Status == CatalogImportStatus.Applied)
            .OrderByDescending(i => i.AppliedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // The record starts as Draft with no number, supplier or summary. Those are filled in only
        // when ApplyAsync succeeds.
        db.CatalogImports.Add(new CatalogImportEntry
        {
            Id = id,
            FileName = safeName,
            FileSha256 = hash,
            SizeBytes = content.Length,
            Status = CatalogImportStatus.Draft,
            CreatedAt = clock.GetUtcNow().UtcDateTime,
        });
        await db.SaveChangesAsync(cancellationToken);

        // Sheet names and row counts let the caller offer a choice of sheet. The last argument is
        // null when no applied import used the same file.
        return new ImportDraft(
            id,
            safeName,
            content.Length,
            sheets.Select(s => (s.Name, s.Rows.Count)).ToList(),
            same is null ? null : Summary(same));
    }

    /// <summary>The screen that ticks which spreadsheet column means what.</summary>
    public async Task<ImportColumns> ColumnsAsync(
        string importId,
        string sheetName,
        int headerRow,
        string? supplier,
        CancellationToken cancellationToken)
    {
        // Only the parsed sheets are needed here. The draft record itself is loaded just to
        // confirm the import exists.
        var (_, sheets) = await LoadDraftAsync(importId, cancellationToken);
        var sheet = Sheet(sheets, sheetName);
        var columns = CatalogImportPlanner.Columns(sheet, headerRow);

        // What this supplier looked like last time — so a monthly update is nothing
        // but picking the file. The stored mapping has to still match the sheet.
        ImportSettings? remembered = null;
        if (!string.IsNullOrWhiteSpace(supplier))
        {
            await using var db = await factory.CreateDbContextAsync(cancellationToken);
            // Mappings are keyed by the normalized supplier name, so spelling variants that
            // normalize alike find the same saved layout.
            var saved = await db.ImportMappings.FindAsync([SupplierKey(supplier)], cancellationToken);
            remembered = saved is null
                ? null
                : JsonSerializer.Deserialize<ImportSettings>(saved.SettingsJson, Json);
        }
        // A saved mapping is reused only if every column it names exists in this sheet. For
        // example, a mapping that refers to column 7 is discarded for a sheet with 6 columns, and
        // fresh header-based suggestions are used instead.
        var usable = remembered is not null
            && remembered.Columns.All(m => m.Column < columns.Count);

        // Without a usable saved mapping, each column gets the field that
        // CatalogImportPlanner.Suggest infers from its header text.
        var mapping = usable
            ? remembered!.Columns
            : columns.Select(c => new ColumnMapping(
                c.Column,
                CatalogImportPlanner.Suggest(c.Header))).ToList();

        // For the first 200 rows after the header — is the price column written
        // with a comma or a dot? A best guess, always shown and corrected.
        var priceColumns = mapping
            .Where(m => m.Field is ImportField.SalePrice or ImportField.PurchasePrice)
            .Select(m => m.Column)
            .ToHashSet();
        // Skips headerRow rows and takes up to 200 of the rows after them. Cells that already
        // carry a parsed number are left out, since only text values show which separator was
        // typed.
        var detected = ImportValues.DetectSeparator(sheet.Rows
            .Skip(headerRow)
            .Take(200)
            .SelectMany(r => r.Where((c, i) => priceColumns.Contains(i) && c.Number is null)
                .Select(c => c.Text)));

        // With a saved mapping, its separator and gross-price flag are kept. Otherwise the
        // detected separator is used and prices are treated as net. The price date always defaults
        // to today's UTC date.
        var next = new ImportSettings(
            supplier?.Trim() ?? "",
            sheet.Name,
            headerRow,
            usable ? remembered!.DecimalSeparator : detected,
            usable && remembered!.PricesGross,
            DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime),
            mapping);

        // The flag tells the caller whether the proposed settings came from the remembered mapping
        // or from fresh suggestions.
        return new ImportColumns(columns, next, usable);
    }

    /// <summary>What would be created, updated and left alone — without changing anything.</summary>
    public async Task<ImportAnalysis> AnalyzeAsync(
        string importId,
        ImportSettings settings,
        CancellationToken cancellationToken)
    {
        // The stored file is re-read on each call, so the preview always reflects the saved upload
        // and the settings passed in now.
        var (_, sheets) = await LoadDraftAsync(importId, cancellationToken);
        Validate(settings);

        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        // Reads only: the context is never saved. It is the one path that sets withSimilar, so
        // only the preview pays for name searches.
        return await AnalyzeAsync(db, Sheet(sheets, settings.Sheet), settings, withSimilar: true, cancellationToken);
    }

    /// <summary>
    /// Shared by preview and apply. It reads the rows with the given settings, loads the catalogue
    /// products and aliases those rows could match, and leaves the per-row decision to
    /// CatalogImportPlanner.Compare.
    /// </summary>
    private static async Task<ImportAnalysis> AnalyzeAsync(
        LorbeZoDbContext db,
        SheetData sheet,
        ImportSettings settings,
        bool withSimilar,
        CancellationToken cancellationToken)
    {
        var rows = CatalogImportPlanner.Read(sheet, settings);

        // Supplier codes and EANs go into one upper-cased set. A product then matches if any of
        // its SKU, supplier code or EAN, upper-cased, equals any code from the file, whichever
        // column that code came from.
        var codes = rows
            .SelectMany(r => new[] { r.SupplierCode, r.Ean })
            .OfType<string>()
            .Select(c => c.ToUpperInvariant())
            .ToHashSet();

        // Loads only products that one of the file's codes could match, not the whole catalogue.
        // Untracked, because nothing here is written.
        var catalog = await db.Products.AsNoTracking()
            .Where(p => (p.Sku != null && codes.Contains(p.Sku.ToUpper()))
                     || (p.SupplierCode != null && codes.Contains(p.SupplierCode.ToUpper()))
                     || (p.Ean != null && codes.Contains(p.Ean.ToUpper())))
            .ToListAsync(cancellationToken);

        // The supplier's code may already be remembered as an alias of a product.
        var aliases = await db.ProductCodeAliases.AsNoTracking()
            .Where(a => codes.Contains(a.Code))
            .ToListAsync(cancellationToken);
        // Alias codes are compared as stored against the upper-cased set. The products they point
        // to are then loaded in one query.
        var aliasIds = aliases.Select(a => a.ProductId).Distinct().ToList();
        var aliasProducts = await db.Products.AsNoTracking()
            .Where(p => aliasIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, cancellationToken);
        // Aliases whose product no longer exists are dropped, so every entry maps a code to a
        // loaded product.
        var codeAliases = aliases
            .Where(a => aliasProducts.ContainsKey(a.ProductId))
            .ToDictionary(a => a.Code, a => aliasProducts[a.ProductId]);

        // For the named rows: what is already in the catalogue by similar name,
        // looked up in the FTS index.
        var similar = new Dictionary<int, Product?>();
        // Name search runs one query per row, in sequence, for at most the first 500 rows that
        // have a name. Later rows, and every row during apply, get no similar product.
        foreach (var row in rows.Where(r => withSimilar && r.Name is not null).Take(500))
            similar[row.Row] = await SimilarAsync(db, row.Name!, cancellationToken);

        // The lookup returns null for any row without a search result, so Compare sees the same
        // shape either way.
        var candidates = CatalogImportPlanner.Compare(
            rows,
            catalog,
            settings,
            row => similar.GetValueOrDefault(row.Row),
            codeAliases);

        return new ImportAnalysis(rows.Count, rows, candidates);
    }

    /// <summary>
    /// Returns the best-ranked catalogue product for a name from the full-text table, or null. An
    /// archived top hit also yields null; the next hit is not tried.
    /// </summary>
    private static async Task<Product?> SimilarAsync(
        LorbeZoDbContext db,
        string name,
        CancellationToken cancellationToken)
    {
        var query = SearchText.ToFtsQuery(name);
        // Null means the name produced no usable search terms, so no query is run.
        if (query is null) return null;

        // The raw command runs on EF's own connection, which is opened here when EF has not opened
        // it yet.
        var connection = db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        // SQLite FTS5 bm25 gives better matches lower scores, so ascending order with LIMIT 1
        // keeps the single best hit. The numbers are per-column weights of the search table.
        command.CommandText = """
            SELECT product_id FROM product_search
            WHERE product_search MATCH $q
            ORDER BY bm25(product_search, 0, 10.0, 6.0, 2.0, 4.0, 1.0)
            LIMIT 1
            """;
        command.Parameters.Add(new SqliteParameter("$q", query));

        // The search table returns the product id as text. A null result means no row matched.
        var id = await command.ExecuteScalarAsync(cancellationToken) as string;
        return id is null
            ? null
            : await db.Products.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == id && !p.Archived, cancellationToken);
    }

    /// <summary>
    /// Writes the approved candidates in one transaction, recording each change so
    /// the import can be undone later.
    /// </summary>
    public async Task<CatalogImportSummary> ApplyAsync(
        string importId,
        ImportSettings settings,
        IReadOnlyCollection<int> approvedRows,
        bool rememberMapping,
        CancellationToken cancellationToken)
    {
        // Reloading the file here means apply never relies on what the preview computed earlier.
        var (_, sheets) = await LoadDraftAsync(importId, cancellationToken);
        Validate(settings);
        // The supplier name becomes part of every written price source, so apply refuses to run
        // without one even though the preview does not require it.
        if (string.IsNullOrWhiteSpace(settings.Supplier))
            throw new DomainValidationException(new Dictionary<string, string[]>
            {
                ["supplier"] = ["Podaj dostawcę — będzie źródłem cen w katalogu."],
            });

        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        // Everything up to CommitAsync runs in this transaction, including the saves inside
        // AddCreatedAsync. If any step throws, disposing the transaction rolls the whole import
        // back.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        // The status is checked inside the transaction, so a second apply of the same import fails
        // with a conflict instead of writing twice.
        var entry = await db.CatalogImports.FirstAsync(i => i.Id == importId, cancellationToken);
        if (entry.Status != CatalogImportStatus.Draft)
            throw new ConcurrencyConflictException("Ten import został już zatwierdzony.");

        // We analyse what we are asked for now, not what the screen had after the first scan.
        var analysis = await AnalyzeAsync(db, Sheet(sheets, settings.Sheet), settings, withSimilar: false, cancellationToken);

        // Numbers the import one past the highest existing number. With numbers up to 7 it gets 8;
        // with none, the max is null, null + 1 stays null, and it gets 1.
        entry.Number = await db.CatalogImports.MaxAsync(i => (int?)i.Number, cancellationToken) + 1 ?? 1;

        var now = clock.GetUtcNow().UtcDateTime;
        // The price source text names the supplier, the import number and the file. This is why
        // the number is assigned before the loop.
        var source = $"{settings.Supplier.Trim()} — import nr {entry.Number} ({entry.FileName})";
        var approved = approvedRows.ToHashSet();
        var notes = new List<string>();
        var created = 0;
        var updated = 0;

        // Only candidates whose row number the caller approved are considered. Others are neither
        // written nor noted.
        foreach (var candidate in analysis.Candidates.Where(c => approved.Contains(c.Row.Row)))
        {
            // An approved row that can no longer be selected under the fresh analysis is skipped
            // with a note. The note lists its issues, or a fixed no-changes text when it has none.
            if (!candidate.Selectable)
            {
                notes.Add($"Wiersz {candidate.Row.Row} pominięty: {string.Join(" ", candidate.Issues.DefaultIfEmpty("brak zmian"))}");
                continue;
            }

            var row = candidate.Row;
            if (candidate.Change == CandidateChange.New)
            {
                await AddCreatedAsync(db, importId, row.Row, NewProduct(row, settings, source, now), cancellationToken);
                created++;
            }
            else
            {
                // We update the prices only — no other product fields change.
                var product = await db.Products.FirstAsync(p => p.Id == candidate.ProductId, cancellationToken);
                // The full price state is captured before any change, so undo can put back every
                // field set below.
                var before = new PriceState(product.PriceType, product.SalePriceNet, product.PurchasePriceNet, product.PriceDate, product.PriceSource);
                if (row.SalePrice is { } sale)
                {
                    product.SalePriceNet = sale;
                    // A new sale price turns an Individual price into Fixed. Any other price type
                    // is kept.
                    product.PriceType = product.PriceType == PriceType.Individual ? PriceType.Fixed : product.PriceType;
                }
                if (row.PurchasePrice is { } purchase) product.PurchasePriceNet = purchase;
                // Date and source are set even when the row carries neither price, so the product
                // still shows this import as its last price update.
                product.PriceDate = settings.PriceDate;
                product.PriceSource = source;
                product.UpdatedAt = now;
                // The version after this bump is saved as VersionAfter. Undo restores prices only
                // if the product still has exactly this version.
                product.Version++;

                db.CatalogImportChanges.Add(new CatalogImportChange
                {
                    ImportId = importId,
                    ProductId = product.Id,
                    Kind = ImportChangeKind.Updated,
                    Row = row.Row,
                    VersionAfter = product.Version,
                    BeforeJson = JsonSerializer.Serialize(before, Json),
                });
                updated++;
            }
        }

        // The status moves to Applied in the same save as the product changes, so a failed apply
        // leaves the record as a Draft.
        entry.Status = CatalogImportStatus.Applied;
        entry.Supplier = settings.Supplier.Trim();
        entry.AppliedAt = now;
        entry.SettingsJson = JsonSerializer.Serialize(settings, Json);
        // Skipped is whatever remains after created, updated, conflict and same candidates. For
        // example, 10 candidates with 3 created, 4 updated, 1 conflict and 1 same give 1 skipped.
        entry.SummaryJson = JsonSerializer.Serialize(
            new Counts(
                created,
                updated,
                analysis.Candidates.Count(c => c.Change == CandidateChange.Conflict),
                analysis.Candidates.Count(c => c.Change == CandidateChange.Same),
                analysis.Candidates.Count - created - updated
                    - analysis.Candidates.Count(c => c.Change == CandidateChange.Conflict)
                    - analysis.Candidates.Count(c => c.Change == CandidateChange.Same),
                notes),
            Json);

        // The saved mapping is updated in place for an existing supplier key, or added otherwise.
        // The next ColumnsAsync for this supplier picks it up.
        if (rememberMapping)
        {
            var key = SupplierKey(settings.Supplier);
            var mapping = await db.ImportMappings.FindAsync([key], cancellationToken)
                ?? db.ImportMappings.Add(new ImportMappingEntry { SupplierKey = key }).Entity;
            mapping.Supplier = settings.Supplier.Trim();
            mapping.SettingsJson = JsonSerializer.Serialize(settings, Json);
            mapping.UpdatedAt = now;
        }

        // Flushes the remaining tracked changes: updated prices, change records, the import record
        // and the mapping. It must come before the commit.
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);

        return Summary(entry);
    }

    /// <summary>
    /// Rolls back what the import did (puts the price back, removes a created product
    /// or archives it). Adds a note when a product was changed since the import.
    /// </summary>
    public async Task<CatalogImportSummary> UndoAsync(
        string importId,
        CancellationToken cancellationToken)
    {
        // All reversals and the status change share one transaction, so a failure partway leaves
        // the import Applied and the catalogue as it was.
        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

        var entry = await db.CatalogImports.FirstOrDefaultAsync(i => i.Id == importId, cancellationToken)
            ?? throw new EntityNotFoundException("Nie znaleziono importu.");
        // Only an Applied import can be undone. The message tells an already undone import apart
        // from one never applied.
        if (entry.Status != CatalogImportStatus.Applied)
            throw new ConcurrencyConflictException(entry.Status == CatalogImportStatus.Undone
                ? "Ten import został już cofnięty."
                : "Import nie został zatwierdzony.");

        // The original counts are kept. Undo only appends notes to them.
        var counts = entry.SummaryJson is null
            ? new Counts(0, 0, 0, 0, 0, [])
            : JsonSerializer.Deserialize<Counts>(entry.SummaryJson, Json)!;
        var notes = new List<string>(counts.Notes);
        var now = clock.GetUtcNow().UtcDateTime;
        var changes = await db.CatalogImportChanges.Where(c => c.ImportId == importId).ToListAsync(cancellationToken);

        foreach (var change in changes)
        {
            // Parameters are loaded with the product, so they are tracked when the product is
            // removed. A product that no longer exists is passed over without a note.
            var product = await db.Products.Include(p => p.Parameters)
                .FirstOrDefaultAsync(p => p.Id == change.ProductId, cancellationToken);
            if (product is null) continue;

            // If the product has been changed since the import, don't tear someone's
            // work apart — archive it (the price goes back only if it still holds
            // what was saved).
            var unchanged = product.Version == change.VersionAfter;

            if (change.Kind == ImportChangeKind.Created)
            {
                if (unchanged)
                {
                    db.Products.Remove(product);
                    // The search row is kept outside EF's model, so it is deleted explicitly next
                    // to the product.
                    await CatalogRepository.DeleteSearchRowAsync(db, product.Id, cancellationToken);
                }
                else
                {
                    product.Archived = true;
                    product.ArchivedAt = now;
                    product.UpdatedAt = now;
                    // Archiving is itself an edit, so the version rises again like any other
                    // change.
                    product.Version++;
                    notes.Add($"„{product.Name}” zmieniono po imporcie — zarchiwizowano zamiast usunąć.");
                }
            }
            else if (unchanged && change.BeforeJson is not null)
            {
                var before = JsonSerializer.Deserialize<PriceState>(change.BeforeJson, Json)!;
                product.PriceType = before.PriceType;
                product.SalePriceNet = before.SalePriceNet;
                product.PurchasePriceNet = before.PurchasePriceNet;
                product.PriceDate = before.PriceDate;
                product.PriceSource = before.PriceSource;
                product.UpdatedAt = now;
                product.Version++;
            }
            else
            {
                notes.Add($"„{product.Name}” zmieniono po imporcie — ceny pozostawiono bez zmian.");
            }
        }

        // The record is kept as Undone rather than deleted, so it still appears in ListAsync with
        // its notes.
        entry.Status = CatalogImportStatus.Undone;
        entry.UndoneAt = now;
        entry.SummaryJson = JsonSerializer.Serialize(counts with { Notes = notes }, Json);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);

        return Summary(entry);
    }

    /// <summary>
    /// Returns up to the 100 highest-numbered imports, leaving out drafts, which have no number
    /// yet.
    /// </summary>
    public async Task<IReadOnlyList<CatalogImportSummary>> ListAsync(CancellationToken cancellationToken)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        var entries = await db.CatalogImports.AsNoTracking()
            .Where(i => i.Status != CatalogImportStatus.Draft)
            .OrderByDescending(i => i.Number)
            .Take(100)
            .ToListAsync(cancellationToken);
        return entries.Select(Summary).ToList();
    }

    /// <summary>The suppliers with a remembered mapping — for the combo box, ordered by name.</summary>
    public async Task<IReadOnlyList<string>> SuppliersAsync(CancellationToken cancellationToken)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        // Ordered by the display name, not the normalized key.
        return await db.ImportMappings.AsNoTracking()
            .OrderBy(m => m.Supplier)
            .Select(m => m.Supplier)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Saves a product the import creates, with its search row and the change that undo removes again
    /// (also for the PDF import).
    /// </summary>
    internal static async Task AddCreatedAsync(
        LorbeZoDbContext db,
        string importId,
        int row,
        Product product,
        CancellationToken cancellationToken)
    {
        // Runs the catalogue's product rules first, so an invalid row fails before anything is
        // added.
        ProductRules.Validate(product);
        db.Products.Add(product);
        // Save the product first so its search row can refer to it.
        await db.SaveChangesAsync(cancellationToken);
        // Needs the product's row already saved, which is why SaveChangesAsync runs first.
        await CatalogRepository.UpsertSearchRowAsync(db, product, cancellationToken);

        // Only added, not saved. The caller's next SaveChangesAsync persists it. VersionAfter
        // holds the product's version as created (1 from NewProduct), which undo compares against.
        db.CatalogImportChanges.Add(new CatalogImportChange
        {
            ImportId = importId,
            ProductId = product.Id,
            Kind = ImportChangeKind.Created,
            Row = row,
            VersionAfter = product.Version,
        });
    }

    private static Product NewProduct(
        ImportedRow row,
        ImportSettings settings,
        string source,
        DateTime now)
    {
        // A row without a unit gets "szt". The units "usl", "godz" and "dzien" make the item a
        // labour service; any other unit makes it a material product.
        var unit = row.UnitCode ?? "szt";
        var service = unit is "usl" or "godz" or "dzien";

        return new Product
        {
            Id = Ids.Product(),
            Kind = service ? ProductKind.Service : ProductKind.Product,
            ItemKind = service ? ItemKind.Labor : ItemKind.Material,
            Name = row.Name.Trim(),
            Sku = row.SupplierCode,
            SupplierCode = row.SupplierCode,
            Ean = row.Ean,
            Manufacturer = row.Manufacturer,
            Category = row.Category,
            Unit = unit,
            ClientDescription = row.ClientDescription,
            PriceType = row.SalePrice is null ? PriceType.Individual : PriceType.Fixed,
            SalePriceNet = row.SalePrice,
            PurchasePriceNet = row.PurchasePrice,
            TaxCode = row.TaxCode,
            PriceDate = settings.PriceDate,
            PriceSource = source,
            Parameters = row.Parameters
                .Select((p, i) => new ProductParameter { Name = p.Name, Value = p.Value, Unit = p.Unit, Order = i })
                .ToList(),
            CreatedAt = now,
            UpdatedAt = now,
            Version = 1,
        };
    }

    /// <summary>
    /// Loads the import record whatever its status, and re-parses the stored file on every call.
    /// Status checks are left to the callers.
    /// </summary>
    private async Task<(CatalogImportEntry Entry, IReadOnlyList<SheetData> Sheets)> LoadDraftAsync(
        string importId,
        CancellationToken cancellationToken)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        var entry = await db.CatalogImports.AsNoTracking().FirstOrDefaultAsync(i => i.Id == importId, cancellationToken)
            ?? throw new EntityNotFoundException("Nie znaleziono importu.");

        var folder = Path.Combine(paths.ImportsRoot, importId);
        // Without the folder or a "source.*" file inside it, the import cannot continue and the
        // caller must upload again.
        var file = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "source.*").FirstOrDefault()
            : null;
        if (file is null)
            throw new EntityNotFoundException("Plik importu nie jest już dostępny — wybierz go ponownie.");

        var bytes = await File.ReadAllBytesAsync(file, cancellationToken);
        return (entry, SpreadsheetReader.Read(bytes, entry.FileName));
    }

    /// <summary>
    /// An unknown sheet name falls back to the first sheet. UploadAsync rejects files whose parse
    /// gives no sheets.
    /// </summary>
    private static SheetData Sheet(IReadOnlyList<SheetData> sheets, string name) =>
        sheets.FirstOrDefault(s => s.Name == name) ?? sheets[0];

    /// <summary>
    /// Collects every settings error before throwing once, so all problems are reported together.
    /// </summary>
    private static void Validate(ImportSettings settings)
    {
        var errors = new ValidationErrors()
            .AddIf(settings.HeaderRow < 0, "headerRow", "Numer wiersza nagłówka nie może być ujemny.")
            .AddIf(settings.Columns.All(c => c.Field != ImportField.Name),
                "columns", "Wskaż kolumnę z nazwą pozycji.")
            .AddIf(!settings.Columns.Any(c => c.Field is ImportField.SupplierCode or ImportField.Ean),
                "columns", "Wskaż kolumnę z indeksem dostawcy lub EAN — po niej rozpoznajemy pozycje przy kolejnych importach.");
        // Each real field may be mapped to only one column. Skip and Parameter may repeat, since
        // several columns can be skipped or hold different parameters.
        foreach (var group in settings.Columns
                     .Where(c => c.Field is not ImportField.Skip and not ImportField.Parameter)
                     .GroupBy(c => c.Field)
                     .Where(g => g.Count() > 1))
            errors.Add("columns", "Pole „" + CatalogImportPlanner.Label(group.Key) + "” przypisano do kilku kolumn.");
        // A Parameter column needs a name, which NewProduct uses as the parameter name.
        errors.AddIf(
            settings.Columns.Any(c => c.Field == ImportField.Parameter && string.IsNullOrWhiteSpace(c.ParameterName)),
            "columns", "Podaj nazwę parametru dla kolumny oznaczonej jako parametr.");
        errors.ThrowIfAny();
    }

    /// <summary>One remembered layout per supplier — normalized name without spaces.</summary>
    private static string SupplierKey(string supplier) =>
        SearchText.Normalize(supplier).Replace(" ", "", StringComparison.Ordinal);

    /// <summary>
    /// Drafts and records without a summary show all counts as zero and an empty note list.
    /// </summary>
    internal static CatalogImportSummary Summary(CatalogImportEntry e)
    {
        var counts = e.SummaryJson is null
            ? new Counts(0, 0, 0, 0, 0, [])
            : JsonSerializer.Deserialize<Counts>(e.SummaryJson, Json)!;
        return new CatalogImportSummary(
            e.Id,
            e.Number,
            e.FileName,
            e.Supplier,
            e.Status,
            counts.Created,
            counts.Updated,
            counts.Conflicts,
            counts.Unchanged,
            counts.Skipped,
            e.CreatedAt,
            e.AppliedAt,
            e.UndoneAt,
            counts.Notes);
    }

    /// <summary>The price before the import — so undo can give it back.</summary>
    private sealed record PriceState(
        PriceType PriceType,
        decimal? SalePriceNet,
        decimal? PurchasePriceNet,
        DateOnly? PriceDate,
        string? PriceSource);

    /// <summary>
    /// Stored as JSON in the import record's summary and read back by Summary and UndoAsync. As a
    /// record it supports the with-expression undo uses to replace only the notes.
    /// </summary>
    internal sealed record Counts(
        int Created,
        int Updated,
        int Conflicts,
        int Unchanged,
        int Skipped,
        IReadOnlyList<string> Notes);
}
