/*
 * Exercises the offer references routes of a running API on the seeded demo offer. It covers
 * uploading files as a multipart form, listing, excluding and downloading them, reading by the
 * background worker, corrected readings, OCR of scans, and analysis proposals and requirements
 * that are decided, applied and undone. Each upload and edit carries the offer's current version
 * from VersionAsync, and UploadAsync maps each uploaded name back to its listed material. Reading
 * runs in the background, so tests poll ReadyAsync for a settled status before checking results.
 * Pdf, Png and Docx build small input files in memory, and Manifest writes a signed components
 * list for the OCR test.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Sources;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace LorbeZo.Tests;

/// <summary>Offer reference materials through the running API; the reading goes through the real worker.</summary>
public sealed class SourceTests
{
    /// <summary>
    /// Id of the demo offer the tests expect to exist after start with SeedDemoData=true. Every
    /// route here lives under it.
    /// </summary>
    private const string OfferId = "off-demo-001";
    private const string Base = $"/api/offers/{OfferId}/references";

    /// <summary>
    /// A heading and a pipe-separated table with one material row. Analysis is expected to turn the
    /// row into one line proposal.
    /// </summary>
    private const string Table = "Zestawienie materiałów\nNazwa | Ilość | j.m.\nGładź gipsowa | 3 | worek\n";

    [Fact]
    public async Task MaterialsAreUploadedListedExcludedAndDownloaded()
    {
        await using TestApi api = await StartAsync();
        byte[] text = Encoding.UTF8.GetBytes("Malowanie ścian w salonie.\n");
        // UploadAsync returns materials in upload order, so [0] is the text note.
        SourceMaterialDto material = (await UploadAsync(api, ("notatka.txt", text), ("opis.docx", Docx("Opis prac"))))[0];

        SourceLibraryDto library = await api.GetAsync<SourceLibraryDto>(Base);
        Assert.Equal(["notatka.txt", "opis.docx"], library.Materials.Select(m => m.Name));
        // Web pages need the desktop's page capture: the API alone says so.
        Assert.False(library.LinksAvailable);
        // Adding a link takes the expected version and an operation id like other offer edits.
        // Without the desktop page capture it answers 501.
        HttpResponseMessage link = await api.SendAsync(HttpMethod.Post, $"{Base}/links",
            new { expected = await VersionAsync(api), operationId = "op-link", url = "https://example.com/" });
        Assert.Equal(HttpStatusCode.NotImplemented, link.StatusCode);
        // Version 1 of a material serves back exactly the uploaded bytes.
        Assert.Equal(text, await api.Client.GetByteArrayAsync($"{Base}/{material.Id}/versions/1/file"));

        // The same file again is refused; all materials leave the context, then one comes back.
        HttpResponseMessage duplicate = await PostFilesAsync(api, ("kopia.txt", text));
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        // Each edit changes the offer version, so every call reads the current version again just
        // before it is sent.
        await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Base}/excluded",
            new { expected = await VersionAsync(api), operationId = "op-ex-all", materialIds = library.Materials.Select(m => m.Id), excluded = true });
        await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Base}/{material.Id}/excluded",
            new { expected = await VersionAsync(api), operationId = "op-in-one", excluded = false });
        library = await api.GetAsync<SourceLibraryDto>(Base);
        // After excluding both materials and bringing the first back, the flags read false then
        // true, in upload order.
        Assert.Equal([false, true], library.Materials.Select(m => m.Excluded));
    }

    [Fact]
    public async Task MaterialsAreReadByTheWorkerAndCorrected()
    {
        await using TestApi api = await StartAsync();
        // The note is saved as Windows ANSI (code page 1250), where "ż" is 0xBF.
        IReadOnlyList<SourceMaterialDto> added = await UploadAsync(api,
            ("oferta.pdf", Pdf("Remont kuchni Kowalski")), ("opis.docx", Docx("Wymiana instalacji elektrycznej")), ("notatka.md", [.. "Monta"u8, 0xBF, .. " drzwi"u8]));

        // Zip pairs each material with its expected line, in upload order.
        foreach ((SourceMaterialDto material, string expected) in added.Zip(["Remont kuchni Kowalski", "Wymiana instalacji elektrycznej", "Montaż drzwi"]))
        {
            Assert.Equal(SourceStatus.Ready, (await ReadyAsync(api, material.Id)).Status);
            SourceReadingDto reading = await api.GetAsync<SourceReadingDto>($"{Base}/{material.Id}/versions/1/reading");
            Assert.Contains(reading.Pages.SelectMany(p => p.Lines), l => l.Text == expected);
        }

        // A corrected reading wins over the worker's and is analysed again.
        string pdf = added[0].Id;
        // The correction is sent as plain text per page. Afterwards the material settles again
        // marked Corrected, and its reading holds one page with exactly that one line.
        await api.SendAsync<SourceMaterialDto>(HttpMethod.Put, $"{Base}/{pdf}/versions/1/reading",
            new { pages = new[] { new { number = 1, text = "Remont łazienki Nowak" } } });
        Assert.True((await ReadyAsync(api, pdf)).Corrected);
        SourceReadingDto corrected = await api.GetAsync<SourceReadingDto>($"{Base}/{pdf}/versions/1/reading");
        Assert.Equal("Remont łazienki Nowak", Assert.Single(corrected.Pages.Single().Lines).Text);
    }

    [Fact]
    public async Task ScanIsReadWithTheInstalledOcrData()
    {
        // Debian's Polish OCR data, installed as the AI components job does it: a signed list, a download from 127.0.0.1.
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using WebApplication files = builder.Build();
        files.MapGet("/pol.traineddata", () => Results.File(OcrData, "application/octet-stream"));
        await files.StartAsync();
        // The root is created here rather than by TestApi because the manifest has to be written
        // into it before the API starts.
        string root = Directory.CreateTempSubdirectory("lorbezo-test-").FullName;
        await using TestApi api = await TestApi.StartAsync(root, "--LocalApi:SeedDemoData=true",
            $"--LocalApi:AiManifestPath={Manifest(root, files.Urls.First() + "/pol.traineddata")}");
        // The download runs in the background, so the loop polls up to 100 times at 100 ms, about
        // 10 seconds, until OcrAvailable turns true.
        await TestApi.EnsureAsync(await api.SendAsync(HttpMethod.Post, "/api/ai/components/ocr-pol/download"));
        for (int i = 0; i < 100 && !(await api.GetAsync<SourceLibraryDto>(Base)).OcrAvailable; i++) await Task.Delay(100);

        // Png renders a PDF page to a picture with no text layer, so the text can only come from
        // OCR, which PageSource.Ocr confirms.
        SourceMaterialDto scan = (await UploadAsync(api, ("skan.png", Png("Remont kuchni Kowalski"))))[0];
        Assert.Equal(SourceStatus.Ready, (await ReadyAsync(api, scan.Id)).Status);
        SourceReadingPageDto page = Assert.Single((await api.GetAsync<SourceReadingDto>($"{Base}/{scan.Id}/versions/1/reading")).Pages);
        Assert.Equal(PageSource.Ocr, page.Source);
        Assert.Contains(page.Lines, l => l.Text == "Remont kuchni Kowalski");
    }

    [Fact]
    public async Task AnalysisProposesLinesAndRequirementsThatAreDecidedAndUndone()
    {
        await using TestApi api = await StartAsync();
        SourceMaterialDto material = (await UploadAsync(api, ("zapytanie.txt", Encoding.UTF8.GetBytes(
            Table + "Wykonawca musi posiadać ubezpieczenie OC.\n"))))[0];
        await ReadyAsync(api, material.Id);

        // Analysing this file yields exactly one line proposal, taken from the Table row, and
        // exactly one requirement, taken from the sentence after it.
        SourceProposalsDto state = await api.GetAsync<SourceProposalsDto>($"{Base}/proposals");
        SourceProposalDto line = Assert.Single(state.Proposals, p => p.Kind == ProposalKind.Line);
        Assert.Contains("Gładź gipsowa", line.Value);
        SourceRequirementDto requirement = Assert.Single(state.Requirements);
        Assert.Contains("ubezpieczenie", requirement.Text);

        // Status "ok" marks the proposal decided. Undo takes a list of ids and returns them to
        // undecided.
        state = await api.SendAsync<SourceProposalsDto>(HttpMethod.Put, $"{Base}/proposals/{line.Id}", new { status = "ok" });
        Assert.True(state.Proposals.Single(p => p.Id == line.Id).Decided);
        state = await api.SendAsync<SourceProposalsDto>(HttpMethod.Post, $"{Base}/proposals/decisions/undo", new { proposalIds = new[] { line.Id } });
        Assert.False(state.Proposals.Single(p => p.Id == line.Id).Decided);

        // A requirement is decided by a PUT with status "covered" and undone by a DELETE on the
        // same route.
        state = await api.SendAsync<SourceProposalsDto>(HttpMethod.Put, $"{Base}/requirements/{requirement.Id}", new { status = "covered" });
        Assert.True(state.Requirements.Single().Decided);
        state = await api.SendAsync<SourceProposalsDto>(HttpMethod.Delete, $"{Base}/requirements/{requirement.Id}");
        Assert.False(state.Requirements.Single().Decided);
    }

    [Fact]
    public async Task AcceptedProposalsArePreviewedAppliedOnceAndUndone()
    {
        await using TestApi api = await StartAsync();
        SourceMaterialDto material = (await UploadAsync(api, ("zestawienie.txt", Encoding.UTF8.GetBytes(Table))))[0];
        await ReadyAsync(api, material.Id);
        // before keeps the lines and version, to compare against after apply and after undo.
        OfferDetailDto before = await api.GetAsync<OfferDetailDto>($"/api/offers/{OfferId}");
        SourceProposalsDto state = await api.GetAsync<SourceProposalsDto>($"{Base}/proposals");
        string line = state.Proposals.Single(p => p.Kind == ProposalKind.Line).Id;
        await api.SendAsync<SourceProposalsDto>(HttpMethod.Put, $"{Base}/proposals/{line}", new { status = "ok" });

        // Preview lists the planned changes without changing the offer. The one accepted line
        // shows as a single change at Line.
        SourcePreviewDto preview = await api.SendAsync<SourcePreviewDto>(HttpMethod.Post, $"{Base}/proposals/preview", new { proposalIds = new[] { line } });
        Assert.Equal(SourcePreviewPlace.Line, Assert.Single(preview.Changes).Place);

        // Apply takes no ids. With one accepted line proposal the offer gains one line and its
        // revision rises by one, for example from 4 to 5.
        OfferDetailDto applied = await api.SendAsync<OfferDetailDto>(HttpMethod.Post, $"{Base}/proposals/apply",
            new { expected = before.Version, operationId = "op-apply" });
        Assert.Equal(before.Lines.Count + 1, applied.Lines.Count);
        Assert.Equal(before.Version.Revision + 1, applied.Version.Revision);

        // Applying again is not refused: nothing is left to apply, so the offer keeps its version and no
        // second application is recorded; the applied proposal can no longer be decided.
        OfferDetailDto again = await api.SendAsync<OfferDetailDto>(HttpMethod.Post, $"{Base}/proposals/apply",
            new { expected = applied.Version, operationId = "op-apply-2" });
        Assert.Equal(applied.Version, again.Version);
        // A proposal that has been applied can no longer be decided, so changing it answers 409.
        HttpResponseMessage redecide = await api.SendAsync(HttpMethod.Put, $"{Base}/proposals/{line}", new { status = "skip" });
        Assert.Equal(HttpStatusCode.Conflict, redecide.StatusCode);

        state = await api.GetAsync<SourceProposalsDto>($"{Base}/proposals");
        // Only one application is recorded even though apply was called twice.
        SourceApplicationDto application = Assert.Single(state.Applications);
        // applied.Version is still current because the second apply left the version unchanged.
        // Undo restores the line ids the offer had before.
        OfferDetailDto undone = await api.SendAsync<OfferDetailDto>(HttpMethod.Post, $"{Base}/applications/{application.Id}/undo",
            new { expected = applied.Version, operationId = "op-undo" });
        Assert.Equal(before.Lines.Select(l => l.LineId), undone.Lines.Select(l => l.LineId));
    }

    [Fact]
    public async Task CancelledJobStopsAndExcludedMaterialLeavesTheAnalysis()
    {
        await using TestApi api = await StartAsync();
        // The queue reads one material at a time: the last one is still waiting when it is cancelled.
        IReadOnlyList<SourceMaterialDto> added = await UploadAsync(api, ("zestawienie.txt", Encoding.UTF8.GetBytes(Table)),
            ("oferta.pdf", Pdf("Remont kuchni Kowalski")), ("aneks.pdf", Pdf("Aneks do umowy")));
        // The cancel is sent right after upload, while the third file is still waiting in the
        // queue.
        SourceMaterialDto cancelled = await api.SendAsync<SourceMaterialDto>(HttpMethod.Post, $"{Base}/{added[2].Id}/cancel");
        Assert.Equal(SourceStatus.Canceled, cancelled.Status);
        await ReadyAsync(api, added[1].Id);
        // The one-second pause gives the queue time to move past the cancelled material. It must
        // still be Canceled with 0 pages read.
        await Task.Delay(1000);
        SourceMaterialDto after = await MaterialAsync(api, added[2].Id);
        Assert.Equal((SourceStatus.Canceled, 0), (after.Status, after.Pages));

        // The proposals come from the table in the first material, so excluding it empties the
        // list.
        Assert.NotEmpty((await api.GetAsync<SourceProposalsDto>($"{Base}/proposals")).Proposals);
        await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Base}/{added[0].Id}/excluded",
            new { expected = await VersionAsync(api), operationId = "op-ex", excluded = true });
        Assert.Empty((await api.GetAsync<SourceProposalsDto>($"{Base}/proposals")).Proposals);
    }

    [Fact]
    public async Task ConflictingValuesOfTwoMaterialsAskForAChoiceAndTheOtherIsSkipped()
    {
        await using TestApi api = await StartAsync();
        // The two files give different deadline values. Both become Field proposals carrying a
        // conflict note, and accepting one sets the other to Skip.
        IReadOnlyList<SourceMaterialDto> added = await UploadAsync(api, ("a.txt", Encoding.UTF8.GetBytes("Termin wykonania: do końca kwietnia.\n")),
            ("b.txt", Encoding.UTF8.GetBytes("Termin realizacji: do 15 marca 2027.\n")));
        foreach (SourceMaterialDto material in added) await ReadyAsync(api, material.Id);

        SourceProposalsDto state = await api.GetAsync<SourceProposalsDto>($"{Base}/proposals");
        SourceProposalDto[] deadlines = [.. state.Proposals.Where(p => p.Kind == ProposalKind.Field)];
        Assert.Equal(2, deadlines.Length);
        Assert.All(deadlines, p => Assert.StartsWith("Konflikt między materiałami — wybierz jedną wartość. W materiale „", p.Note));
        state = await api.SendAsync<SourceProposalsDto>(HttpMethod.Put, $"{Base}/proposals/{deadlines[0].Id}", new { status = "ok" });
        Assert.Equal(ChecklistStatus.Skip, state.Proposals.Single(p => p.Id == deadlines[1].Id).Status);
    }

    // ---------------------------------------------------------------- helpers

    private static Task<TestApi> StartAsync() => TestApi.StartAsync(null, "--LocalApi:SeedDemoData=true");

    /// <summary>
    /// Reads the offer's current version, whose revision and content hash the edit routes check.
    /// </summary>
    private static async Task<OfferVersionDto> VersionAsync(TestApi api)
        => (await api.GetAsync<OfferDetailDto>($"/api/offers/{OfferId}")).Version;

    private static async Task<HttpResponseMessage> PostFilesAsync(TestApi api, params (string Name, byte[] Content)[] files)
    {
        OfferVersionDto version = await VersionAsync(api);
        // The form carries revision and contentHash as text fields, plus one "files" part per file
        // under its own file name.
        MultipartFormDataContent form = new()
        {
            { new StringContent(version.Revision.ToString()), "revision" },
            { new StringContent(version.ContentHash), "contentHash" }
        };
        foreach ((string name, byte[] content) in files)
        {
            ByteArrayContent file = new(content);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(file, "files", name);
        }
        // The raw response is returned so callers can check refusals; UploadAsync checks success
        // itself.
        return await api.Client.PostAsync(Base, form);
    }

    /// <summary>Uploads the files and returns the new materials in upload order.</summary>
    private static async Task<IReadOnlyList<SourceMaterialDto>> UploadAsync(TestApi api, params (string Name, byte[] Content)[] files)
    {
        // Lookup by name needs each name to appear once in the library, since Single throws on a
        // missing or repeated name.
        await TestApi.EnsureAsync(await PostFilesAsync(api, files));
        SourceLibraryDto library = await api.GetAsync<SourceLibraryDto>(Base);
        return files.Select(f => library.Materials.Single(m => m.Name == f.Name)).ToList();
    }

    private static async Task<SourceMaterialDto> MaterialAsync(TestApi api, string id)
        => (await api.GetAsync<SourceLibraryDto>(Base)).Materials.Single(m => m.Id == id);

    /// <summary>Waits until the background reading and analysis of the material settle.</summary>
    private static async Task<SourceMaterialDto> ReadyAsync(TestApi api, string id)
    {
        // Polls every 200 ms and treats Ready, Failed, Review and Canceled as settled. At attempt
        // 300, about 60 seconds, it returns the last state anyway, so the caller's assertion shows
        // the real status.
        for (int attempt = 0; ; attempt++)
        {
            SourceMaterialDto material = await MaterialAsync(api, id);
            if (material.Status is SourceStatus.Ready or SourceStatus.Failed or SourceStatus.Review or SourceStatus.Canceled || attempt == 300)
                return material;
            await Task.Delay(200);
        }
    }

    private static byte[] Pdf(string text)
    {
        // Builds a one-page A4 PDF with the text in 14 pt Helvetica at x 60, y 760 points, near
        // the top of the page, as a real text layer.
        PdfDocumentBuilder builder = new();
        PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText(text, 14, new PdfPoint(60, 760), font);
        return builder.Build();
    }

    /// <summary>
    /// Location of the Polish OCR data on the test machine. The file is hashed, measured and served
    /// as is.
    /// </summary>
    private const string OcrData = "/usr/share/tesseract-ocr/5/tessdata/pol.traineddata";

    /// <summary>An AI components list with only the OCR data, signed with the project's key.</summary>
    private static string Manifest(string root, string url)
    {
        // The list holds one component, ocr-pol, with the file's SHA-256 as lowercase hex and its
        // byte size, which the download can be checked against.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            formatVersion = 1, issuedAt = DateTime.UtcNow,
            components = new[] { new { id = "ocr-pol", kind = "ocrData", version = "1", url, license = "Apache-2.0",
                sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(OcrData))), size = new FileInfo(OcrData).Length } }
        });
        using ECDsa key = ECDsa.Create();
        // The signature covers these exact JSON bytes, so the file is written unchanged and the
        // base64 DER signature goes next to it as .sig.
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "manifest-signing-key.pem")));
        string path = Path.Combine(root, "components.json");
        File.WriteAllBytes(path, json);
        File.WriteAllText(path + ".sig", Convert.ToBase64String(key.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        return path;
    }

    /// <summary>A photographed page: the PDF page rendered to a picture.</summary>
    private static byte[] Png(string text)
    {
        using MemoryStream png = new();
        // Renders page 0 of the generated PDF at 150 dpi.
        PDFtoImage.Conversion.SavePng(png, Pdf(text), 0, options: new PDFtoImage.RenderOptions(Dpi: 150));
        return png.ToArray();
    }

    private static byte[] Docx(string paragraph)
    {
        using MemoryStream stream = new();
        // leaveOpen keeps the memory stream usable after the zip is disposed. The zip must be
        // disposed first so it is complete before ToArray. The paragraph is inserted without XML
        // escaping.
        using (ZipArchive zip = new(stream, ZipArchiveMode.Create, leaveOpen: true))
        using (StreamWriter writer = new(zip.CreateEntry("word/document.xml").Open()))
            writer.Write($"""<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>{paragraph}</w:t></w:r></w:p></w:body></w:document>""");
        return stream.ToArray();
    }
}
