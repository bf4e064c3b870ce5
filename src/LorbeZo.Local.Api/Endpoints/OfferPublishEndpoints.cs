/*
 * Maps HTTP endpoints under /api/offers and /api/system that turn a stored offer into an HTML or
 * PDF preview, a saved PDF or Markdown file, plain text or a mail draft, change an offer's status,
 * and ask a desktop shell to open mail or show a file. Each offer endpoint loads the offer through
 * OfferService and renders or converts it through OfferRenderService. PDF and shell features use
 * optional services looked up per request, and return 501 through DesktopOnly when those services
 * are absent. Saved exports go into the offer's "exports" folder under a name built by ExportPath.
 * The mail draft endpoint computes that same path to find a PDF to attach.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LorbeZo.Contracts;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Licensing;
using LorbeZo.Local.Api.Offers;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Export;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Infrastructure;
using LorbeZo.Local.Infrastructure.Backup;
using LorbeZo.Local.Infrastructure.Rendering;
using LorbeZo.Local.Infrastructure.Storage;

namespace LorbeZo.Local.Api.Endpoints;

internal static partial class OfferPublishEndpoints
{
    /// <summary>
    /// Holds rendered preview PDFs for all requests in the process, keyed by the string built in
    /// the PDF preview handler.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> PreviewCache = new(StringComparer.Ordinal);
    public static void MapOfferPublishEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/offers").WithTags("Offers");
        group.MapGet("/{offerId}/preview/html", async (string offerId, OfferService service, OfferRenderService rendering, CancellationToken ct) =>
        {
            var offer = await service.GetAsync(offerId, ct);
            var html = await rendering.RenderAsync(offer.Document, ct);
            return Results.Content(html, "text/html; charset=utf-8");
        }).WithName("getOfferPreviewHtml").Produces<string>(StatusCodes.Status200OK, "text/html");
        group.MapPost("/{offerId}/preview/pdf", async (string offerId, HttpResponse response, IServiceProvider services, OfferService service, OfferRenderService rendering, CancellationToken ct) =>
        {
            // GetService returns null when no exporter is registered, so a build without one
            // answers 501 instead of failing to bind the parameter.
            var exporter = services.GetService<IPdfExporter>();
            if (exporter is null)
            {
                return DesktopOnly("Podział na strony i PDF są dostępne w aplikacji desktopowej.");
            }

            var offer = await service.GetAsync(offerId, ct);
            var brand = await rendering.BrandForAsync(offer.Document.Metadata, ct);
            // For offer "A1" with content hash "h", brand version 3 and no SavedAt, the key is
            // "A1:h:3:". Any edit to the offer or the brand settings yields a new key, so an
            // outdated preview is not returned.
            var key = $"{offerId}:{offer.Version.ContentHash}:{brand.Version}:{brand.SavedAt?.Ticks}";
            if (!PreviewCache.TryGetValue(key, out var pdf))
            {
                // The exporter writes to a file path, so each render gets its own temp file. The
                // finally block deletes it even when export or reading fails.
                var temp = Path.Combine(Path.GetTempPath(), $"lorbezo-preview-{Guid.NewGuid():N}.pdf");
                try
                {
                    await exporter.ExportAsync(await rendering.RenderAsync(offer.Document, ct), temp, ct);
                    pdf = await File.ReadAllBytesAsync(temp, ct);
                }
                finally
                {
                    File.Delete(temp);
                }

                // Bounds memory by emptying the whole cache once it holds more than 8 entries,
                // then storing the new entry.
                if (PreviewCache.Count > 8)
                {
                    PreviewCache.Clear();
                }

                PreviewCache[key] = pdf;
            }

            // The page count is computed from the bytes on every request, whether or not the PDF
            // came from the cache.
            response.Headers["X-Page-Count"] = CountPages(pdf).ToString(CultureInfo.InvariantCulture);
            return Results.File(pdf, "application/pdf");
        }).WithName("previewOfferPdf").AllowWhenReadOnly().Produces(StatusCodes.Status200OK, contentType: "application/pdf");
        group.MapPost("/{offerId}/pdf", async (string offerId, IServiceProvider services, OfferService service, OfferRenderService rendering, FileOfferRepository files, CancellationToken ct) =>
        {
            var exporter = services.GetService<IPdfExporter>();
            if (exporter is null)
            {
                return DesktopOnly("Zapis PDF jest dostępny w aplikacji desktopowej.");
            }

            var offer = (await service.GetAsync(offerId, ct)).Document;
            var path = ExportPath(files, offer, ".pdf");
            // Writes straight to the export path, replacing an earlier export with the same name.
            // The file is then read back to report its size and page count.
            await exporter.ExportAsync(await rendering.RenderAsync(offer, ct), path, ct);
            var bytes = await File.ReadAllBytesAsync(path, ct);
            return Results.Ok(new PdfExportResponse(path, Path.GetFileName(path), bytes.Length, CountPages(bytes)));
        }).WithName("exportOfferPdf").AllowWhenReadOnly().Produces<PdfExportResponse>();
        group.MapPost("/{offerId}/export/markdown", async (string offerId, OfferService service, OfferRenderService rendering, FileOfferRepository files, CancellationToken ct) =>
        {
            var offer = (await service.GetAsync(offerId, ct)).Document;
            // Only the first value returned by PublicAsync is used, and the Markdown is built from
            // it rather than from the stored document.
            var (publicOffer, _) = await rendering.PublicAsync(offer, ct);
            var path = ExportPath(files, offer, ".md");
            await AtomicFile.WriteAllTextAsync(path, OfferTextExport.CleanMarkdown(publicOffer), ct);
            return new ExportFileResponse(path, Path.GetFileName(path), new FileInfo(path).Length);
        }).WithName("exportOfferMarkdown").AllowWhenReadOnly();
        group.MapGet("/{offerId}/export/text", async (string offerId, OfferService service, OfferRenderService rendering, CancellationToken ct) =>
        {
            var offer = await service.GetAsync(offerId, ct);
            var (publicOffer, _) = await rendering.PublicAsync(offer.Document, ct);
            return new OfferTextResponse(OfferTextExport.PlainText(publicOffer));
        }).WithName("getOfferText");
        group.MapGet("/{offerId}/mail-draft", async (string offerId, OfferService service, OfferRenderService rendering, FileOfferRepository files, CancellationToken ct) =>
        {
            var offer = (await service.GetAsync(offerId, ct)).Document;
            var (publicOffer, _) = await rendering.PublicAsync(offer, ct);
            // Passing false keeps this lookup from creating the exports folder. A file is attached
            // only if a PDF was already saved under the name derived from the current offer
            // number.
            var candidate = ExportPath(files, offer, ".pdf", false);
            var found = File.Exists(candidate);
            var what = publicOffer.Title is null ? "ofertę " + publicOffer.Number : $"ofertę {publicOffer.Number} „{publicOffer.Title}”";
            // Both branches state the gross total. The date is appended only when ValidUntil is
            // set, formatted as day.month.year.
            var value = publicOffer.ValidUntil is null ? "wartość brutto " + OfferHtmlRenderer.Money(publicOffer.Totals.Gross, publicOffer.Currency) : "wartość brutto " + OfferHtmlRenderer.Money(publicOffer.Totals.Gross, publicOffer.Currency) + ", ważna do " + publicOffer.ValidUntil.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            // The signature keeps only non-blank lines among person name, company name and "tel. "
            // plus phone, so missing seller fields leave no empty lines.
            var signature = string.Join('\n', new[] { publicOffer.Seller.PersonName, publicOffer.Seller.CompanyName, publicOffer.Seller.Phone is null ? null : "tel. " + publicOffer.Seller.Phone }.Where(v => !string.IsNullOrWhiteSpace(v)));
            // Non-breaking spaces anywhere in the body become plain spaces.
            var body = $"Dzień dobry,\n\nw załączeniu przesyłam {what} ({value}).\n\nPozdrawiam,\n{signature}".Replace('\u00A0', ' ');
            return new MailDraftDto(publicOffer.Customer.Email, publicOffer.Title is null ? "Oferta " + publicOffer.Number : "Oferta " + publicOffer.Number + " — " + publicOffer.Title, body, found ? candidate : null);
        }).WithName("getOfferMailDraft");
        group.MapPost("/{offerId}/status", async (string offerId, ChangeOfferStatusRequest request, OfferService service, IBrandStore brand, OfferDetailBuilder detail, CancellationToken ct) =>
        {
            var settings = await brand.GetCurrentAsync(ct);
            // The expected revision and hash are passed to ChangeStatusAsync with the request. A
            // blank OperationId is replaced by a freshly generated one. The seller details and
            // brand version come from the current brand settings.
            var stored = await service.ChangeStatusAsync(offerId, new OfferVersion(request.Expected.Revision, request.Expected.ContentHash), string.IsNullOrWhiteSpace(request.OperationId) ? Ids.Operation() : request.OperationId, request.Status, OfferRenderService.SellerFrom(settings), settings.Version, ct);
            return await detail.BuildAsync(stored, ct, false);
        }).WithName("changeOfferStatus");
        var system = app.MapGroup("/api/system").WithTags("System");
        system.MapPost("/open-mail", (OpenMailRequest request, IServiceProvider services) =>
        {
            var shell = services.GetService<IDesktopShell>();
            return shell is null ? DesktopOnly("Otwieranie programu pocztowego działa w aplikacji desktopowej.") : Results.Ok(new OpenMailResponse(shell.OpenMail(MailtoUri(request))));
        }).WithName("openMail").AllowWhenReadOnly().Produces<OpenMailResponse>();
        system.MapPost("/reveal", (RevealRequest request, IServiceProvider services, DataPaths paths, BackupManager backups) =>
        {
            var shell = services.GetService<IDesktopShell>();
            if (shell is null)
            {
                return DesktopOnly("Pokazywanie pliku w folderze działa w aplikacji desktopowej.");
            }

            // Paths are made absolute and trailing separators are removed so that they compare
            // equal. The documents root is accepted only as an existing folder. Other targets must
            // be existing files under the documents or backup folder. The separator appended
            // before StartsWith stops a sibling such as "Docs2" from matching "Docs". All
            // comparisons ignore case.
            var target = Path.GetFullPath(request.Path).TrimEnd(Path.DirectorySeparatorChar);
            var documents = Path.GetFullPath(paths.DocumentsRoot).TrimEnd(Path.DirectorySeparatorChar);
            var backupFolder = Path.GetFullPath(backups.Folder).TrimEnd(Path.DirectorySeparatorChar);
            var ownedByApplication = string.Equals(target, documents, StringComparison.OrdinalIgnoreCase) && Directory.Exists(target)
                || File.Exists(target) && (target.StartsWith(documents + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || target.StartsWith(backupFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            if (!ownedByApplication)
            {
                throw new DomainValidationException(new Dictionary<string, string[]> { ["path"] = ["Ten plik nie istnieje w folderze ofert."] });
            }

            shell.RevealInFolder(target);
            return Results.NoContent();
        }).WithName("revealFile").AllowWhenReadOnly();
    }

    internal static Uri MailtoUri(OpenMailRequest request)
    {
        // A recipient is kept only if it matches MailAddress; otherwise the mailto has an empty
        // recipient. The address is percent-escaped and then "%40" is turned back into "@".
        var to = request.To?.Trim() is { } raw && MailAddress().IsMatch(raw)
            ? Uri.EscapeDataString(raw).Replace("%40", "@", StringComparison.Ordinal)
            : "";
        // CRLF is first collapsed to LF so that existing CRLF pairs are not doubled. For example,
        // "a\r\nb\nc" becomes "a\r\nb\r\nc".
        var body = request.Body.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal);
        return new Uri($"mailto:{to}?subject={Uri.EscapeDataString(request.Subject)}&body={Uri.EscapeDataString(body)}");
    }

    internal static int CountPages(byte[] pdf)
        => PageObject().Count(Encoding.Latin1.GetString(pdf));

    private static string ExportPath(FileOfferRepository files, OfferDocument offer, string extension, bool create = true)
    {
        var folder = Path.Combine(files.OfferFolder(offer.Metadata.Id), "exports");
        if (create)
        {
            Directory.CreateDirectory(folder);
        }

        // Control characters and the characters Windows forbids in file names become '-'.
        var name = new string(offer.Metadata.Number.Select(c => char.IsControl(c) || "\\/:*?\"<>|".Contains(c) ? '-' : c).ToArray());
        // The name is cut to 180 characters and loses trailing spaces and dots. If nothing is
        // left, "Oferta" is used.
        name = name[..Math.Min(name.Length, 180)].TrimEnd(' ', '.'); if (name.Length == 0) name = "Oferta";
        // The part before the first dot is checked against Windows reserved device names. For
        // example, "con.1" becomes "_con.1", while "COM0" is left unchanged.
        var stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant(); if (stem is "CON" or "PRN" or "AUX" or "NUL" || (stem.Length == 4 && (stem.StartsWith("COM",StringComparison.Ordinal)||stem.StartsWith("LPT",StringComparison.Ordinal)) && "123456789¹²³".Contains(stem[3]))) name = "_" + name;
        return Path.Combine(folder, name + extension);
    }

    private static IResult DesktopOnly(string message) => Results.Problem(message, statusCode: StatusCodes.Status501NotImplemented);

    [GeneratedRegex(@"/Type\s*/Page(?![A-Za-z])")] private static partial Regex PageObject();
    /// <summary>
    /// Requires exactly one "@" with non-empty sides that contain no whitespace, angle brackets or
    /// quotes.
    /// </summary>
    [GeneratedRegex(@"^[^@\s<>""]+@[^@\s<>""]+$")] private static partial Regex MailAddress();
}
