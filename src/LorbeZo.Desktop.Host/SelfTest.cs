/*
 * Runs a series of in-app checks against the WebView2 UI and the local HTTP API, then writes
 * report.json and returns an exit code. Every check goes through the local RunCheck helper, which
 * records its name, result, detail and duration, so one failing check never stops the ones after
 * it. The checks share one HttpClient, the output directory and a few captured variables:
 * pdf-viewer reads the PDF written by pdf-demo, app-info fills the report's offer field, and
 * update-download decides whether an update is applied. The source-browser, update-download and
 * ai-section checks run only when their arguments are given. PrepareSourcePages writes the test
 * page that source-browser requests under SourceHost.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using LorbeZo.Local.Core.App;
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Desktop.Host;

/// <summary>
/// Automated in-app checks, run with <c>--self-test</c>. The result is a report file next to
/// the captures and an exit code.
/// </summary>
internal static class SelfTest
{
    /// <summary>Host the dynamic test page is served under; never reaches the local API.</summary>
    public const string SourceHost = "quavafen-selftest.example";

    /// <summary>
    /// Returns 0 when every recorded check passed and 1 otherwise. When a downloaded update is
    /// applied, the process may restart before this return is reached.
    /// </summary>
    public static async Task<int> RunAsync(CoreWebView2 core, Uri appBase, string token, WebView2PdfExporter exporter, string outputDirectory, bool includeAi, IUpdateService? update = null, HostStartupOptions? startup = null, WebView2PageCapture? sources = null)
    {
        // CreateDirectory does nothing if the folder already exists, so earlier captures in it are
        // overwritten file by file.
        Directory.CreateDirectory(outputDirectory);
        var checks = new List<Check>();

        // Any exception becomes a failed check with only its message as Detail, and this includes
        // timeouts and cancellations. A returned string becomes a passing Detail. Milliseconds is
        // wall-clock time from UtcNow.
        async Task RunCheck(string name, Func<Task<string>> action)
        {
            var started = DateTime.UtcNow;
            try
            {
                checks.Add(new Check(name, true, await action(), (DateTime.UtcNow - started).TotalMilliseconds));
            }
            catch (Exception exception)
            {
                checks.Add(new Check(name, false, exception.Message, (DateTime.UtcNow - started).TotalMilliseconds));
            }
        }

        // The UI publishes its session only from a real window load; WebView2 navigations are
        // never the shell origin, so the API on its own cannot prove the connection.
        await RunCheck("ui-session-handshake", async () =>
        {
            // ExecuteScriptAsync returns the result serialized as JSON, so a true boolean comes
            // back as the string "true". 100 polls with 150 ms pauses give the roughly 15 s named
            // in the timeout message, plus the time spent running the script.
            for (var waited = 0; waited < 100; waited++)
            {
                if (await core.ExecuteScriptAsync(
                    "document.querySelector('[data-testid=connection-ok]') !== null") == "true")
                    return "UI confirmed the API session";
                await Task.Delay(150);
            }

            throw new TimeoutException("UI did not confirm the session within 15 s");
        });

        // This client sends no session header by default. Each authenticated call below adds
        // X-OB-Session to its own request.
        var http = new HttpClient { BaseAddress = appBase };
        try
        {
            // Passes only on exactly 401. A 200 or any other status fails and reports the code it
            // received.
            await RunCheck("api-rejects-missing-token", async () =>
            {
                using var response = await http.GetAsync("api/spike/offer/html");
                if (response.StatusCode != HttpStatusCode.Unauthorized)
                    throw new InvalidOperationException($"got {(int)response.StatusCode}");
                return "401";
            });

            // Sends a valid token with a foreign Origin. A 403 shows the origin rule rejects the
            // request even when authentication is correct.
            await RunCheck("api-rejects-foreign-origin", async () =>
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "api/spike/offer/html");
                request.Headers.Add("X-OB-Session", token);
                request.Headers.Add("Origin", "https://evil.example");
                using var response = await http.SendAsync(request);
                if (response.StatusCode != HttpStatusCode.Forbidden)
                    throw new InvalidOperationException($"got {(int)response.StatusCode}");
                return "403";
            });

            await RunCheck("api-rejects-foreign-host", async () =>
            {
                // Only the Host header is changed and no token is sent. Exactly 400 is expected,
                // so any other rejection code fails this check.
                using var request = new HttpRequestMessage(HttpMethod.Get, "api/health");
                request.Headers.Host = "attacker.example";
                using var response = await http.SendAsync(request);
                if (response.StatusCode != HttpStatusCode.BadRequest)
                    throw new InvalidOperationException($"got {(int)response.StatusCode}");
                return "400";
            });

            (string Name, Local.Core.Offers.OfferDocument Offer)[] offers =
            [
                ("pdf-demo", Local.Infrastructure.Demo.DemoData.Offer()),
                ("pdf-long-table", Local.Infrastructure.Demo.DemoData.LongOffer(60))
            ];
            // Each offer is rendered to HTML, exported to "<name>.pdf" and checked. The pdf-viewer
            // check reads pdf-demo.pdf by name, so the two names must stay in step.
            foreach (var (name, offer) in offers)
                await RunCheck(name, async () =>
                {
                    var path = Path.Combine(outputDirectory, $"{name}.pdf");
                    await exporter.ExportAsync(
                        Local.Infrastructure.Demo.DemoData.RenderHtml(offer),
                        path, CancellationToken.None);

                    // A real PDF starts with the five ASCII bytes %PDF-. ReadExactlyAsync throws
                    // if the file is shorter than five bytes, which fails the check.
                    var header = new byte[5];
                    await using (var stream = File.OpenRead(path))
                        await stream.ReadExactlyAsync(header);
                    if (Encoding.ASCII.GetString(header) != "%PDF-")
                        throw new InvalidDataException("Not a PDF file");
                    // Integer division rounds the size down, for example 150,000 bytes gives "146
                    // KB".
                    return $"{new FileInfo(path).Length / 1024} KB";
                });

            // Loads the written demo PDF into a frame and asserts the browser will display it.
            await RunCheck("pdf-viewer", async () =>
            {
                // If pdf-demo failed to write its file, this read throws and pdf-viewer fails too.
                // Base64 output contains no quotes, so it can sit inside the single-quoted
                // JavaScript string.
                var pdf = Convert.ToBase64String(
                    await File.ReadAllBytesAsync(Path.Combine(outputDirectory, "pdf-demo.pdf")));
                // The frame covers the window at a high z-index so the capture below shows the
                // rendered PDF. The script result is the JSON text of navigator.pdfViewerEnabled.
                var enabled = await core.ExecuteScriptAsync($$"""
                    (() => {
                      const bytes = Uint8Array.from(atob('{{pdf}}'), (c) => c.charCodeAt(0));
                      const frame = document.createElement('iframe');
                      frame.id = 'ob-selftest-pdf';
                      frame.title = 'self-test';
                      frame.style.cssText = 'position:fixed;inset:24px;width:calc(100% - 48px);height:calc(100% - 48px);z-index:9999;border:0;background:#fff';
                      frame.src = URL.createObjectURL(new Blob([bytes], { type: 'application/pdf' })) + '#toolbar=0&navpanes=0&view=FitH';
                      document.body.appendChild(frame);
                      return navigator.pdfViewerEnabled === true;
                    })()
                    """);
                // Gives the viewer time to render before the capture. The capture is taken whether
                // or not the viewer is enabled.
                await Task.Delay(2500);
                await using (var file = File.Create(Path.Combine(outputDirectory, "pdf-viewer.png")))
                    await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
                // The frame is removed before the assertion can throw, so the later screenshot
                // check never shows the overlay.
                await core.ExecuteScriptAsync("document.getElementById('ob-selftest-pdf')?.remove()");
                if (enabled != "true")
                    throw new InvalidOperationException("navigator.pdfViewerEnabled is false");
                return "built-in PDF viewer enabled";
            });

            // This stays null if app-info fails, and the report then carries a null offer field.
            string? appInfo = null;
            await RunCheck("app-info", async () =>
            {
                // A missing property or a non-success response throws, which fails app-info and
                // leaves appInfo null.
                var status = await FetchJson("api/app/status");
                var offers = await FetchJson("api/offers");
                var updatesState = await FetchJson("api/updates");
                appInfo = $"version={status.GetProperty("version").GetString()} license={status.GetProperty("licenseState").GetString()} "
                    + $"offers={offers.GetProperty("total").GetInt32()} updates={(updatesState.GetProperty("supported").GetBoolean() ? "supported" : "not-supported")}";
                return appInfo;
            });

            // EnsureSuccessStatusCode turns any non-2xx answer into an exception. Clone gives a
            // root element that does not depend on the parsed JsonDocument.
            async Task<JsonElement> FetchJson(string path)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, path);
                request.Headers.Add("X-OB-Session", token);
                using var response = await http.SendAsync(request);
                response.EnsureSuccessStatusCode();
                return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
            }

            await RunCheck("document-worker-ocr", async () =>
            {
                // The status code is not checked here. A body that is not a JSON array makes
                // EnumerateArray throw, which fails the check.
                using var componentsRequest = new HttpRequestMessage(HttpMethod.Get, "api/ai/components");
                componentsRequest.Headers.Add("X-OB-Session", token);
                using var componentsResponse = await http.SendAsync(componentsRequest);
                var components = JsonDocument.Parse(await componentsResponse.Content.ReadAsStringAsync()).RootElement;
                // A skip returns a string, so it counts as a pass in the report.
                if (!components.EnumerateArray().Any(c => c.GetProperty("kind").GetString() == "ocrData" && c.GetProperty("state").GetString() == "installed"))
                    return "skipped: OCR data not installed";

                // The name must match the embedded resource exactly. If it does not, the null
                // stream makes the upload fail.
                await using var scan = typeof(SelfTest).Assembly.GetManifestResourceStream("LorbeZo.SelfTest.scan.pdf")!;
                using var form = new MultipartFormDataContent { { new StreamContent(scan), "file", "skan-self-test.pdf" } };
                using var request = new HttpRequestMessage(HttpMethod.Post, "api/imports/pdf") { Content = form };
                request.Headers.Add("X-OB-Session", token);
                // This uses its own long-timeout client because OCR of the scan can outlast the
                // shared client's timeout.
                using var ocrHttp = new HttpClient { BaseAddress = appBase, Timeout = TimeSpan.FromMinutes(5) };
                using var response = await ocrHttp.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"{(int)response.StatusCode}: {body}");
                var candidates = JsonDocument.Parse(body).RootElement.GetProperty("candidates").EnumerateArray().ToList();
                // FirstOrDefault on a list of JsonElement yields a default element whose ValueKind
                // is Undefined. The next line catches that case and treats it as a failure.
                var scanned = candidates.FirstOrDefault(c => c.GetProperty("name").GetString()?.StartsWith("Grunt uniwersalny", StringComparison.Ordinal) == true);
                if (scanned.ValueKind != JsonValueKind.Object || scanned.GetProperty("source").GetProperty("confidence").ValueKind != JsonValueKind.Number)
                    throw new InvalidDataException("the scanned table was not read");
                return $"{candidates.Count} rows from the scan, confidence {scanned.GetProperty("source").GetProperty("confidence").GetDouble():0.00}";
            });

            // The check passes only if the page content was read, the page's own request to the
            // local API failed, and a direct capture of the API address is refused as Blocked.
            if (sources is not null)
                await RunCheck("source-browser", async () =>
                {
                    // The API address is passed to the page as the api query parameter. The page's
                    // script calls fetch on it and prints "dostępne" or "zablokowane".
                    var health = new Uri(appBase, "api/health");
                    var capture = await sources.CaptureAsync(
                        new Uri($"https://{SourceHost}/dynamic.html?api={Uri.EscapeDataString(health.AbsoluteUri)}"),
                        CancellationToken.None);

                    // The first marker appears only after the page script's 800 ms timer, so
                    // finding it shows the capture waited for script-added content.
                    var text = string.Join("\n", capture.Blocks.Select(b => b.Text));
                    if (!text.Contains("Treść doładowana przez JavaScript", StringComparison.Ordinal))
                        throw new InvalidDataException("the content added by the script was not read");
                    if (!text.Contains("Lokalne API: zablokowane", StringComparison.Ordinal))
                        throw new InvalidDataException("the page reached the local API");

                    if (capture.Preview is { Length: > 0 } preview)
                        await File.WriteAllBytesAsync(Path.Combine(outputDirectory, "source-preview.png"), preview);

                    // A successful capture falls through to the throw. Any exception other than a
                    // Blocked WebCaptureException also propagates, so both cases fail the check.
                    try
                    {
                        await sources.CaptureAsync(health, CancellationToken.None);
                        throw new InvalidOperationException("the local API address was opened");
                    }
                    catch (WebCaptureException failure) when (failure.Failure == WebCaptureFailure.Blocked)
                    {
                        return $"{capture.Blocks.Count} blocks read, preview {(capture.Preview?.Length ?? 0) / 1024} KB, local API blocked";
                    }
                });

            // Set only by update-download, and true only once the service reports the release as
            // downloaded.
            var applyUpdate = false;
            if (update is not null)
                await RunCheck("update-download", async () =>
                {
                    // Having no newer release counts as a failure, so this check needs a source
                    // that offers an update.
                    var status = await update.CheckAsync(CancellationToken.None);
                    if (status.AvailableVersion is null)
                        throw new InvalidOperationException(status.Error ?? "no update available");

                    status = await update.DownloadAsync(CancellationToken.None);
                    // Recorded before the check can throw. The update is still applied only if
                    // every check passes.
                    applyUpdate = status.Downloaded;
                    if (!status.Downloaded)
                        throw new InvalidOperationException(status.Error ?? "not downloaded");
                    return "downloaded " + status.AvailableVersion;
                });

            if (includeAi)
                await RunCheck("ai-section", async () =>
                {
                    // The POST has no body, and the endpoint produces the section on its own.
                    using var request = new HttpRequestMessage(HttpMethod.Post, "api/spike/ai/section");
                    request.Headers.Add("X-OB-Session", token);

                    // Generation is slow; the regular client must keep its short timeout.
                    using var aiHttp = new HttpClient { BaseAddress = appBase, Timeout = TimeSpan.FromMinutes(5) };
                    using var response = await aiHttp.SendAsync(request);
                    var body = await response.Content.ReadAsStringAsync();
                    // The body is saved before the status is checked, so error responses also end
                    // up on disk.
                    await File.WriteAllTextAsync(Path.Combine(outputDirectory, "ai-section.json"), body);
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException($"{(int)response.StatusCode}: {body}");
                    return "generated";
                });

            // Runs last, so the window image shows the UI after every earlier check.
            await RunCheck("screenshot", async () =>
            {
                var path = Path.Combine(outputDirectory, "window.png");
                await using var file = File.Create(path);
                await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
                return path;
            });

            // A skipped OCR check counts as passed here. All is never evaluated over an empty
            // list, because the handshake check is always recorded.
            var passed = checks.All(c => c.Passed);
            // The Check record's properties are serialized as named fields inside the checks
            // array.
            var report = new { passed, offer = appInfo, checks };
            await File.WriteAllTextAsync(
                Path.Combine(outputDirectory, "report.json"),
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            // Applied only after the report is on disk; the relaunch carries the arguments on.
            if (applyUpdate && passed && update is not null)
            {
                // The relaunch writes to a sibling folder, for example "C:\out\" becomes
                // "C:\out-po-aktualizacji". This keeps the first report intact. The includeAi
                // choice is not among these arguments.
                var restartArgs = new List<string>
                {
                    "--self-test", Path.TrimEndingDirectorySeparator(outputDirectory) + "-po-aktualizacji"
                };
                if (startup?.AppDataRoot is { } appData) restartArgs.AddRange(["--app-data", appData]);
                if (startup?.DocumentsRoot is { } documents) restartArgs.AddRange(["--documents", documents]);
                // VelopackUpdates throws here if no release is recorded as downloaded.
                update.ApplyAndRestart(restartArgs.ToArray());
            }

            return passed ? 0 : 1;
        }
        finally
        {
            // Disposes the shared client on every path, including when a check-independent step
            // throws.
            http.Dispose();
        }
    }

    /// <summary>
    /// A static two-part page: the script fills the second part in after a delay and also tries
    /// to reach the local API, which must fail. Served locally instead of a public demo site, so
    /// the check does not depend on the network.
    /// </summary>
    public static string PrepareSourcePages()
    {
        // A fixed folder under the temp path, so each run overwrites the same dynamic.html.
        var root = Path.Combine(Path.GetTempPath(), "quavafen-selftest-sources");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "dynamic.html"), """
            <!doctype html>
            <html lang="pl"><head><meta charset="utf-8"><title>Zapytanie ofertowe (test)</title></head>
            <body>
              <h1>Zapytanie ofertowe — dane fikcyjne</h1>
              <p id="static">Treść statyczna strony.</p>
              <script>
                const api = new URLSearchParams(location.search).get('api');
                setTimeout(() => {
                  const p = document.createElement('p');
                  p.textContent = 'Treść doładowana przez JavaScript: montaż i dostawa do końca listopada.';
                  document.body.appendChild(p);
                }, 800);
                fetch(api).then(() => 'dostępne', () => 'zablokowane').then(state => {
                  const p = document.createElement('p');
                  p.textContent = 'Lokalne API: ' + state;
                  document.body.appendChild(p);
                });
              </script>
            </body></html>
            """);
        // Returns the folder, not the file. The page is then requested as dynamic.html under
        // SourceHost.
        return root;
    }

    /// <summary>
    /// Detail holds either the returned summary or the exception message, and Milliseconds holds
    /// the time the check took.
    /// </summary>
    private sealed record Check(string Name, bool Passed, string Detail, double Milliseconds);
}
