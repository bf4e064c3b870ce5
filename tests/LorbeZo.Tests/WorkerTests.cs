/*
 * Runs the worker executable placed beside the test binaries, one child process per command,
 * passing arguments one by one and capturing both output streams. Extract commands take an input
 * path, an output JSON path and options. ExtractAsync reads the written JSON back as DocumentText
 * so tests can check pages, their sources and lines. Each test instance works in its own temporary
 * folder, which Dispose deletes. The OCR checks need Polish data at the Tessdata path.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using LorbeZo.Local.Core.Documents;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace LorbeZo.Tests;

/// <summary>
/// The document worker as the API runs it: the LorbeZo.Local.Worker program beside the test binaries, one child
/// process per command, the reading read back from its JSON.
/// </summary>
public sealed class WorkerTests : IDisposable
{
    /// <summary>Debian's Polish OCR data (tesseract-ocr-pol), used by the TesseractOCR stand-in.</summary>
    private const string Tessdata = "/usr/share/tesseract-ocr/5/tessdata";

    /// <summary>PNG, 900×70: "Płytki łazienkowe, zaprawa 120,00 zł" in DejaVu Sans 30 pt, 8-bit grey.</summary>
    private static readonly byte[] Scan = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAA4QAAABGCAAAAACx7QXFAAAGX0lEQVR42u2c25alKgxFyRn9/7+c86Bo7qClze7aaz50WwoxgItLoIq4AQBW8t9qBwD4diBCABYDEQKwGIgQgMVAhAAsBiIEYDEQIQCLgQgBWAxECMBiIEIAFgMRArAYiBCAxUCEACwGIgRgMRAhAIuBCAFYDEQIwGIgQgAWAxECsBiIEIDFQIQALAYiBGAxECEAi4EIAVjMn+mU1Kb+TjA1k87dCO7MW3ssMfgRqOsHyURIx9VZ15RVu3gQNQ5a63m29mF3x/eAef3TxfQatOpjZMIicc39TtGaHF0n+S6NhBgIw5K21lRxRXuxv8mFkdn0LveXVPZfoFgTspBfiWkQtmZ+0FpXsvLY018GmSvTXOewRklenk8P3qMYCfm4atzuj4RR8nc60bfsfh7UWFe0ai7TcOeFsuAelum9B19T2e/zdHR0rg99q6f9lh6c2Qz8zOHUlMW/3oh/WKYPs4MHGEdHWa8UfAdM+9U2gT2Ho71DLftME01QIrLDL9mkrOMIFFyqPOT6/MJ+7qwxqTLRoQ09NRDTiWmPwkiL8iZ6xK90RK5hijAduMqVkZCCG6W+eNBORPqCJtKSSETujvbL5Cm9ieyP6sL6vz1wXvFRsHP5NXwLuTwXEY3jV8u65c5uNEn/LTOMRVyajhJFDcqttca8zYjokMbQksy+X25WNkssH2/pjajVIkZ4pj5f9rcC/0L7lu6c8K61aLUl30m78UOJ8iWce3TaTgT7VByKw0tfcmZT9MnuCgwZT0fHVS2moMdsSHa1edv2f0lObvTXRSwTM+13DoGxc9C8ejOXTp60l1wl7alMJF/4f0zKxcSzdxXcsgJntdJGSit3Hl4BunuDa4GZ/UPyQjPLJVIrG0osZT/5W37c5DCXejUV5vWyS0U4hpUQBA8Dr67Kx3hU1k1VsUWOn6OLjkXhQxQipEaNSIYUJmqd+qpIDWA2SXJXXLthNF/fFMZjrYT5443vhKAiskx1vXGdedqhsOpewQaSwM+ppqM9xuACfv1xEGJkOidgidH8J2u4tXRyKMMIdMxQs1NXfEz/tv+4tdvRPRseHsBZgfv7Tz/IV3BtuO7KnieYZIAHmNiiOK72j4TtgsbccBpM516pBoM7NhqkPsHowM614WM6+UiDsjvqFValz+qIqoc9TboF/wpagxgIH6MQofmyy6/UbLZpyFki25ikLZj9vnjvi0z3YFJxdoBGxSOPcMwk5H6Q/suwDh3TeKMVTuxQs7NJ3kf4cNBOjqK9uyA8SkDYJ3yO+V9lOtn6+HjSuE9HBy3kp7Hn7KzpD6nf56E90sFNI4junbtqE/ZPb5rucLz/diRkSjIkfqikZZw22h79a0EZ8CBXoqOTTXBuIbSWRArykedC/E0orA9J8tXRFFW94MbCZvQhcljwibDLDY9cxXrnaJB/4lZuHYJ8jNsnZqJDYh1zQGv8bVGuPE5zUJRCdQCx/Z8R2ilKGL/62uKw2KXQP+QdT7KnIh6W6QPXEJx5jFsHuI2wfP+vpTD1/ZPI7u9Hx3SCwAxnKvQG+XKc856WJzohGqUc7an0NC8OTq9vfXwzT/8WhVgZSWHWDFOG5miQVp0qkO7xnP3czfKBP8lQbpWOPu2q8qqQtMhMsbngeGF64hDD3puMf5/wvJO2uQxZ94zyYGdiad+F1AOB3sIzUXFiIS+bSB0lPaV47HUaV3WcXdrX/vsyyxiSeUEvi36Njg+JAucehUm1L3sKkZWYZCRIlN9HvfzD6JYuuvozJhgYH+OKCI3s/BkTlg9OKXBmW8Uq7WyM9TtJP9GbGkbtSoVnFu14XIQmnpd758o+k/DXrFXJ9lYyQ+5RlDR0xe94+DqL4rP+YXQrKHrStYLb3J+OxkGAc612HmJJ5zL7Qc34vGbvfXVacWFnViw7gy07t/wFNlRh7Fd+99zOfz41x8G3XRfYRJjKpHM4G+psk3/B3DsxNX2am1uuv78jvFfCD5+l/f5m+yfBH/99GIwT4Cr3RPgVPeqtgfDT6+XD3ftO7ojwG36l+t68cupkwr9WKPA219eEOuQPFPjMwXVurgnxqWV88kgIPhP8QgoAi0F0FIDFQIQALAYiBGAxECEAi4EIAVgMRAjAYiBCABYDEQKwGIgQgMVAhAAsBiIEYDEQIQCLgQgBWAxECMBiIEIAFvM/z0d3jIerpXEAAAAASUVORK5CYII=");

    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder and the shared
    /// out.json name never collides.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lorbezo-worker-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Status_answers_ok()
    {
        var (exit, output, _) = await RunAsync("status");

        Assert.Equal(0, exit);
        Assert.Contains("\"status\":\"ok\"", output);
    }

    [Fact]
    public async Task Pdf_reads_the_text_layer_and_recognises_a_scanned_page()
    {
        // Page one holds two text runs on the same baseline (y 750, x 50 and 400); page two holds
        // only the PNG image and no text layer.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var text = builder.AddPage(PageSize.A4);
        text.AddText("Zaprawa klejowa 25 kg", 11, new PdfPoint(50, 750), font);
        text.AddText("120,00", 11, new PdfPoint(400, 750), font);
        // Scaled by 0.4, the 900×70 pixel image becomes 360×28 points, placed from (40, 600) to
        // (400, 628).
        builder.AddPage(PageSize.A4).AddPng(Scan, new PdfRectangle(40, 600, 40 + 900 * 0.4, 600 + 70 * 0.4));
        var pdf = Path.Combine(_folder, "oferta.pdf");
        await File.WriteAllBytesAsync(pdf, builder.Build());

        var reading = await ExtractAsync("extract-pdf", pdf, "--tessdata", Tessdata);

        // The text page is read from its layer and the image page by OCR; the two runs on one line
        // come back joined by " | ".
        Assert.Equal([PageSource.Text, PageSource.Ocr], reading.Pages.Select(p => p.Source));
        Assert.Equal("Zaprawa klejowa 25 kg | 120,00", Assert.Single(reading.Pages[0].Lines).Text);
        Assert.Contains("łazienkowe", Assert.Single(reading.Pages[1].Lines).Text);
    }

    [Fact]
    public async Task Image_is_read_by_polish_ocr_or_left_unread_without_ocr_data()
    {
        var png = Path.Combine(_folder, "zdjecie.png");
        await File.WriteAllBytesAsync(png, Scan);

        // The same image is read with and without --tessdata. With it the page is Ocr; without it
        // the page is Unread and carries one warning.
        var read = Assert.Single((await ExtractAsync("extract-image", png, "--tessdata", Tessdata)).Pages);
        var unread = await ExtractAsync("extract-image", png);

        Assert.Equal(PageSource.Ocr, read.Source);
        var line = Assert.Single(read.Lines);
        Assert.Contains("Płytki łazienkowe", line.Text);
        // Box is dereferenced with `!`, so the test expects it to be set; X below 100 places the
        // text near the left edge, and the message prints the whole line on failure.
        Assert.True(line.Confidence > 0.5 && line.Box!.X < 100, $"{line}");
        Assert.Equal(PageSource.Unread, Assert.Single(unread.Pages).Source);
        Assert.Single(unread.Warnings);
    }

    [Fact]
    public async Task Docx_gives_paragraphs_list_items_and_table_rows_as_lines()
    {
        var docx = Path.Combine(_folder, "zapytanie.docx");
        // Only word/document.xml is written. The using blocks end before extraction, so the writer
        // is flushed and the archive closed when the worker opens it.
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        await using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open(), Encoding.UTF8))
            await writer.WriteAsync("""
                <w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body>
                <w:p><w:r><w:t xml:space="preserve">Remont </w:t></w:r><w:r><w:t>łazienki</w:t></w:r></w:p><w:p/>
                <w:p><w:pPr><w:numPr><w:numId w:val="1"/></w:numPr></w:pPr><w:r><w:t>skucie płytek</w:t></w:r></w:p>
                <w:tbl><w:tr><w:tc><w:p><w:r><w:t>Płytki</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>12 m²</w:t></w:r></w:p></w:tc></w:tr></w:tbl>
                </w:body></w:document>
                """);

        var reading = await ExtractAsync("extract-docx", docx);

        // Runs are joined, the empty paragraph is dropped, the numbered paragraph gets "- " and
        // the table row's cells are joined by " | ".
        Assert.Equal(["Remont łazienki", "- skucie płytek", "Płytki | 12 m²"],
            Assert.Single(reading.Pages).Lines.Select(l => l.Text));
    }

    [Fact]
    public async Task Missing_file_exits_2_with_a_message()
    {
        // Calls RunAsync directly because ExtractAsync asserts exit code 0.
        var (exit, _, error) = await RunAsync("extract-pdf", Path.Combine(_folder, "brak.pdf"), Path.Combine(_folder, "out.json"));

        Assert.Equal(2, exit);
        Assert.Contains("brak.pdf", error);
        Assert.False(File.Exists(Path.Combine(_folder, "out.json")));
    }

    private async Task<DocumentText> ExtractAsync(string command, string input, params string[] options)
    {
        var output = Path.Combine(_folder, "out.json");
        var (exit, _, error) = await RunAsync([command, input, output, .. options]);
        Assert.True(exit == 0, error);
        // Web defaults match the worker's camelCase JSON.
        return JsonSerializer.Deserialize<DocumentText>(await File.ReadAllTextAsync(output), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }

    private static async Task<(int Exit, string Output, string Error)> RunAsync(params string[] arguments)
    {
        // The executable name gets ".exe" only on Windows.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? "LorbeZo.Local.Worker.exe" : "LorbeZo.Local.Worker"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);

        using var process = Process.Start(start)!;
        // Both streams are read while the process runs, before waiting for exit, so a full output
        // pipe cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }
}
