using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Imports;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Documents;

namespace LorbeZo.Local.Infrastructure.Imports;

/// <summary>
/// Pozycje ze starej oferty PDF: próba tabeli, pewność, dopasowanie do katalogu i podgląd przed zapisem.
/// </summary>
public sealed class PdfCatalogImportService(
    IDbContextFactory<LorbeZoDbContext> factory,
    DataPaths paths,
    DocumentTextExtractor extractor,
    ICatalogRepository catalog,
    TimeProvider clock)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Sprawdza plik, przechowuje obiekt w folderze importu i zwraca wykryte pozycje bez zapisu w katalogu.</summary>
    public async Task<PdfImportDraft> UploadAsync(string fileName, byte[] content, CancellationToken cancellationToken)
    {
        // Keeping only the last path segment stops a name with folders from steering storage; the
        // type check is by extension only.
        var safeName = Path.GetFileName(fileName);
        if (!safeName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainValidationException(
                new Dictionary<string, string[]> { ["file"] = ["Wybierz plik PDF z wcześniejszą ofertą."] });
        }

        var id = Ids.Import();
        var folder = Path.Combine(paths.ImportsRoot, id);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "source.pdf");
        // The extractor reads the saved file, so it must be written first.
        await File.WriteAllBytesAsync(path, content, cancellationToken);

        var text = await extractor.ExtractAsync(path, cancellationToken);
        await using (var db = await factory.CreateDbContextAsync(cancellationToken))
        {
            db.CatalogImports.Add(new CatalogImportEntry
            {
                Id = id,
                FileName = safeName,
                FileSha256 = Convert.ToHexStringLower(SHA256.HashData(content)),
                SizeBytes = content.Length,
                Status = CatalogImportStatus.Draft,
                CreatedAt = clock.GetUtcNow().UtcDateTime,
            });
            // Saved before matching, so the draft entry exists even if the catalog search throws.
            await db.SaveChangesAsync(cancellationToken);
        }

        var candidates = await CandidatesAsync(text, cancellationToken);
        // ApplyAsync reads candidates back from this file and joins approvals on their Index,
        // which is the row position, so this file fixes the indices.
        await File.WriteAllTextAsync(
            Path.Combine(folder, "candidates.json"), JsonSerializer.Serialize(candidates, Json), cancellationToken);
        var messages = new List<string>(text.Warnings);
        if (candidates.Count == 0)
        {
            messages.Add("Nie znaleźliśmy w dokumencie tabeli z pozycjami (kolumna „Ilość”). Pozycje dodaj w katalogu ręcznie.");
        }

        return new PdfImportDraft(id, safeName, text.Pages.Count, candidates, messages);
    }

    /// <summary>
    /// Zapisuje zatwierdzone pozycje w katalogu jako nowe produkty, w jednej transakcji, z zapisem zmian do cofnięcia
    /// (cofnięcie jak przy imporcie arkusza).
    /// </summary>
    public async Task<CatalogImportSummary> ApplyAsync(
        string importId, IReadOnlyList<PdfApproval> approvals, CancellationToken cancellationToken)
    {
        var path = Path.Combine(paths.ImportsRoot, Path.GetFileName(importId), "candidates.json");
        if (!File.Exists(path))
        {
            throw new EntityNotFoundException("Nie znaleziono importu.");
        }

        var candidates = JsonSerializer.Deserialize<List<PdfCandidate>>(
            await File.ReadAllTextAsync(path, cancellationToken), Json)!;

        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        // One transaction covers the status check, numbering and all new products, so a failure
        // leaves no partial import.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        var entry = await db.CatalogImports.FirstOrDefaultAsync(i => i.Id == importId, cancellationToken)
            ?? throw new EntityNotFoundException("Nie znaleziono importu.");
        // Only a Draft import can be applied; a second apply ends in a conflict.
        if (entry.Status != CatalogImportStatus.Draft)
        {
            throw new ConcurrencyConflictException("Ten import został już zatwierdzony.");
        }

        // With nothing numbered yet, Max gives null, null + 1 stays null and ?? gives 1; a max of
        // 7 gives 8.
        entry.Number = await db.CatalogImports.MaxAsync(i => (int?)i.Number, cancellationToken) + 1 ?? 1;
        var now = clock.GetUtcNow().UtcDateTime;
        var source = $"Oferta PDF — import nr {entry.Number} ({entry.FileName})";
        var created = 0;
        // Unapproved candidates are skipped, unmatched approvals ignored, and an index approved
        // twice yields two products.
        foreach (var (candidate, approval) in candidates.Join(approvals, c => c.Index, a => a.Index, (c, a) => (c, a)))
        {
            // A price is kept only if approved and parsed; otherwise the product gets an
            // individual price without date or source.
            var withPrice = approval.WithPrice && candidate.PriceValue is not null;
            var product = new Product
            {
                Id = Ids.Product(),
                Kind = ProductKind.Product,
                ItemKind = ItemKind.Material,
                Name = candidate.Name.Trim(),
                Unit = candidate.Unit ?? "szt",
                PriceType = withPrice ? PriceType.Fixed : PriceType.Individual,
                SalePriceNet = withPrice ? candidate.PriceValue : null,
                PriceDate = withPrice ? DateOnly.FromDateTime(now) : null,
                PriceSource = withPrice ? source : null,
                CreatedAt = now,
                UpdatedAt = now,
                Version = 1,
            };
            await CatalogImportService.AddCreatedAsync(db, importId, candidate.Index, product, cancellationToken);
            created++;
        }

        entry.Status = CatalogImportStatus.Applied;
        entry.AppliedAt = now;
        entry.SummaryJson = JsonSerializer.Serialize(
            new CatalogImportService.Counts(created, 0, 0, 0, candidates.Count - created, []), Json);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);

        return CatalogImportService.Summary(entry);
    }

    private async Task<List<PdfCandidate>> CandidatesAsync(DocumentText text, CancellationToken cancellationToken)
    {
        var result = new List<PdfCandidate>();
        var rows = ReferenceChecklistBuilder.TableRows(text);
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var search = await catalog.SearchAsync(row.Name, 5, cancellationToken);
            // Of the top 5 hits only an overlap of at least 0.5 counts; the highest wins, ties
            // keeping search order.
            var match = search
                .Select(h => (h.Product, Overlap: ReferenceChecklistBuilder.NameOverlap(row.Name, h.Product.Name)))
                .Where(x => x.Overlap >= 0.5)
                .OrderByDescending(x => x.Overlap)
                .Select(x => x.Product)
                .FirstOrDefault();
            // The separator is guessed from this one price text; without price text the result
            // stays default.
            var price = row.Price is null ? default : ImportValues.ParseNumber(new SheetCell(row.Price), ImportValues.DetectSeparator([row.Price]));
            var notes = new List<string>();
            if (match is not null)
            {
                notes.Add($"Podobna do: {match.Name}");
            }

            if (row.Unit is null)
            {
                notes.Add("Brak jednostki");
            }

            if (row.Price is not null)
            {
                notes.Add(price.Value is null ? $"Niepewny odczyt ceny „{row.Price}”" : "Cena ofertowa");
            }

            // Lines with no confidence value count as confident.
            var confident = row.Line.Confidence is not { } confidence || confidence >= DocumentText.ReliableConfidence;
            if (row.Line.Confidence is { } value)
            {
                // The scan note goes first; a confidence of 0.874 shows as 87%.
                notes.Insert(0, confident
                    ? $"Ze skanu (pewność {Math.Round(value * 100):0}%) — sprawdź nazwę i cenę"
                    : $"Niepewny odczyt ze skanu (pewność {Math.Round(value * 100):0}%)");
            }

            result.Add(new PdfCandidate(
                index,
                new ChecklistSource(row.Page, row.Line.Box, row.Line.Text, row.Line.Confidence),
                row.Name, row.Quantity, row.Unit, row.Price, price.Value, match?.Id, match?.Name,
                notes, match is null && confident));
        }

        return result;
    }
}
