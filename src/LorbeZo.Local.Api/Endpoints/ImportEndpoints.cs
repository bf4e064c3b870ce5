/*
 * Maps the HTTP endpoints under /api/imports that drive price-list imports from spreadsheets and
 * PDFs. A spreadsheet import goes through upload, column lookup for a chosen sheet and header row,
 * analysis, apply and undo, and each step is delegated to CatalogImportService. PDF uploads use
 * PdfCatalogImportService and are applied by candidate index. Steps after upload are addressed by
 * an importId route value; the upload's Created location carries the draft id. Uploaded files are
 * size-checked and copied whole into memory before the service sees them, and results are shaped
 * into DTOs by the private ToDto overloads.
 */
namespace LorbeZo.Local.Api.Endpoints;

using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Units;
using LorbeZo.Local.Infrastructure;
using LorbeZo.Local.Infrastructure.Imports;
using LorbeZo.Local.Core.Imports;

/// <summary>Import cenników (arkusze i PDF): wgranie, podgląd, zastosowanie i cofnięcie.</summary>
internal static class ImportEndpoints
{
    /// <summary>
    /// The analysis preview always includes up to this many leading rows, issues or not; past them
    /// only rows with issues are added.
    /// </summary>
    private const int PreviewRows = 6;
    /// <summary>
    /// Hard cap on preview rows, counting the leading rows and the issue rows together.
    /// </summary>
    private const int MaxPreview = 200;

    public static void MapImportEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/imports").WithTags("Imports");

        group.MapGet("", async (CatalogImportService service, CancellationToken ct) =>
        {
            var imports = await service.ListAsync(ct);
            return imports.Select(ToDto).ToList();
        }).WithName("listImports");

        group.MapGet("/suppliers", (CatalogImportService service, CancellationToken ct) => service.SuppliersAsync(ct))
            .WithName("listImportSuppliers");

        group.MapPost("", async (IFormFile file, CatalogImportService service, CancellationToken ct) =>
        {
            // A zero-length file and any file longer than SpreadsheetReader.MaxFileBytes both fail
            // with a validation error keyed "file"; every length in between passes.
            if (file.Length is > SpreadsheetReader.MaxFileBytes or 0)
            {
                throw new DomainValidationException(new Dictionary<string, string[]>
                {
                    ["file"] = ["Plik musi mieć od 1 B do 20 MB."],
                });
            }
            // The service takes a byte array, so the whole upload is buffered in memory first; the
            // using disposes the stream when the handler ends.
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, ct);
            var draft = await service.UploadAsync(file.FileName, buffer.ToArray(), ct);
            var sheets = draft.Sheets
                .Select(s => new ImportSheetDto(s.Name, s.RowCount))
                .ToList();
            // When the draft carries a SameFileImport summary it is converted and included;
            // otherwise that field is null.
            var dto = new ImportDraftDto(
                draft.Id, draft.FileName, draft.SizeBytes, sheets,
                draft.SameFileImport is { } prior ? ToDto(prior) : null);
            return Results.Created($"/api/imports/{draft.Id}", dto);
        }).DisableAntiforgery().Produces<ImportDraftDto>(StatusCodes.Status201Created).WithName("uploadImport");

        group.MapPost("/pdf", async (IFormFile file, PdfCatalogImportService service, CancellationToken ct) =>
        {
            // The limit is 25 * 1024 * 1024 = 26,214,400 bytes, and empty files are rejected as
            // well.
            if (file.Length is > 25 * 1024 * 1024 or 0)
            {
                throw new DomainValidationException(new Dictionary<string, string[]>
                {
                    ["file"] = ["Plik musi mieć od 1 B do 25 MB."],
                });
            }

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, ct);
            var draft = await service.UploadAsync(file.FileName, buffer.ToArray(), ct);
            // A missing quantity, unit or price becomes an empty string, and the boolean
            // separately reports whether a parsed price value exists.
            var dto = new PdfImportDto(
                draft.Id,
                draft.FileName,
                draft.Pages,
                draft.Candidates.Select(c => new PdfCandidateDto(
                    c.Index,
                    SourceEndpoints.Source(c.Source),
                    c.Name,
                    c.Quantity is { } quantity ? DecimalInput.Quantity(quantity) : "",
                    c.Unit ?? "",
                    c.Price ?? "",
                    c.PriceValue is not null,
                    c.SimilarProductId,
                    c.SimilarName,
                    c.Flags,
                    c.SelectedByDefault)).ToList(),
                draft.Warnings);
            return Results.Created($"/api/imports/{draft.Id}", dto);
        }).DisableAntiforgery().Produces<PdfImportDto>(StatusCodes.Status201Created).WithName("uploadPdfImport");

        group.MapGet("/{importId}/file", (string importId, DataPaths paths) =>
        {
            // Plik źródłowy zachowany przy imporcie.
            var dir = Path.Combine(paths.ImportsRoot, Path.GetFileName(importId));
            // Takes the first file matching source.* in that directory; a missing directory or no
            // matching file ends in EntityNotFoundException.
            var source = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "source.*").FirstOrDefault()
                : null;
            if (source is null)
            {
                throw new EntityNotFoundException("Plik importu nie jest już dostępny.");
            }
            // The extension check is case-sensitive, so "source.pdf" is served as application/pdf
            // while "source.PDF" goes out as application/octet-stream.
            return Results.File(source, Path.GetExtension(source) == ".pdf" ? "application/pdf" : "application/octet-stream");
        }).Produces(StatusCodes.Status200OK, contentType: "application/pdf").WithName("getImportFile");

        group.MapPost("/{importId}/pdf/apply", async (
            string importId,
            PdfApplyRequest request,
            PdfCatalogImportService service,
            CancellationToken ct) =>
        {
            // Each request item becomes a PdfApproval of its candidate index and whether its price
            // should also be applied.
            var result = await service.ApplyAsync(importId, request.Items.Select(i => new PdfApproval(i.Index, i.WithPrice)).ToList(), ct);
            return ToDto(result);
        }).WithName("applyPdfImport");

        group.MapPost("/{importId}/columns", async (
            string importId,
            ImportColumnsRequest request,
            CatalogImportService service,
            CancellationToken ct) =>
        {
            // A negative header row is clamped to 0 before the service reads the columns.
            var columns = await service.ColumnsAsync(importId, request.Sheet, Math.Max(0, request.HeaderRow), request.Supplier, ct);
            return new ImportColumnsDto(
                columns.Columns.Select(c => new ImportColumnDto(c.Index, c.Letter, c.Title)).ToList(),
                columns.Suggested,
                columns.RememberedMapping,
                Enum.GetValues<ImportField>().Select(f => new ImportFieldOptionDto(f, CatalogImportPlanner.Label(f))).ToList());
        }).WithName("getImportColumns");

        group.MapPost("/{importId}/analysis", async (
            string importId,
            ImportSettings settings,
            CatalogImportService service,
            CancellationToken ct) =>
        {
            var analysis = await service.AnalyzeAsync(importId, settings, ct);
            // Example: with 10 rows where rows 3 and 8 have issues, the preview is rows 1–6 plus
            // row 8. Row 3 is already among the first six, and Skip keeps it from being added
            // twice.
            var preview = analysis.Rows.Take(PreviewRows)
                .Concat(analysis.Rows.Skip(PreviewRows).Where(r => r.Issues.Count > 0))
                .Take(MaxPreview);
            var candidates = analysis.Candidates;
            return new ImportAnalysisDto(
                analysis.DataRows,
                preview.Select(ToDto).ToList(),
                candidates.Select(ToDto).ToList(),
                new ImportCountsDto(
                    candidates.Count,
                    candidates.Count(c => c.Change == CandidateChange.New),
                    candidates.Count(c => c.Change == CandidateChange.Update),
                    candidates.Count(c => c.Change == CandidateChange.Conflict),
                    candidates.Count(c => c.Issues.Any(i => i.StartsWith("Brak", StringComparison.Ordinal))),
                    candidates.Count(c => c.Change == CandidateChange.Same)));
        }).WithName("analyzeImport");

        group.MapPost("/{importId}/apply", async (
            string importId,
            ApplyImportRequest request,
            CatalogImportService service,
            CancellationToken ct) =>
        {
            // Passes the analysis settings, the chosen rows and the RememberMapping flag through
            // unchanged, and returns the resulting import summary.
            var result = await service.ApplyAsync(importId, request.Settings, request.Rows, request.RememberMapping, ct);
            return ToDto(result);
        }).WithName("applyImport");

        group.MapPost("/{importId}/undo", async (
            string importId,
            CatalogImportService service,
            CancellationToken ct) =>
        {
            // The service performs the undo and returns the import's updated summary.
            var result = await service.UndoAsync(importId, ct);
            return ToDto(result);
        }).WithName("undoImport");
    }

    /// <summary>
    /// Shows the catalog symbol when the unit code was resolved and the raw unit text otherwise;
    /// both prices are formatted through DecimalInput.Price.
    /// </summary>
    private static ImportRowDto ToDto(ImportedRow r) => new(
        r.Row, r.SupplierCode, r.Ean, r.Name,
        r.UnitCode is not null ? UnitCatalog.Symbol(r.UnitCode) : r.UnitText,
        DecimalInput.Price(r.PurchasePrice),
        DecimalInput.Price(r.SalePrice),
        r.TaxCode, r.Issues, r.Blocking);

    /// <summary>
    /// The name falls back to the row's name when no product name is set, and the code falls back
    /// to the EAN when the supplier code is null.
    /// </summary>
    private static ImportCandidateDto ToDto(ImportCandidate c) => new(
        c.Row.Row, c.Change, c.ProductName ?? c.Row.Name, c.Row.SupplierCode ?? c.Row.Ean,
        c.ProductId, c.Changes, c.Issues, c.Selectable, c.SelectedByDefault);

    private static ImportSummaryDto ToDto(CatalogImportSummary s) => new(
        s.ImportId, s.Number, s.FileName, s.Supplier, s.Status,
        s.Created, s.Updated, s.Conflicts, s.Unchanged, s.Skipped,
        s.CreatedAt, s.AppliedAt, s.UndoneAt, s.Notes);
}
