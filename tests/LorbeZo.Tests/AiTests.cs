/*
 * Drives the local API's AI routes end to end through TestApi: component listing, download with
 * pause and resume, signature and checksum checks, rewrite, streamed sections, product proposals,
 * spike routes and the token limit. Component tests serve files from an in-process FileServer and
 * point the API at a manifest that WriteManifest signs with the key copied beside the tests.
 * Generation tests use StartWithEngineAsync, which puts an executable launcher for llama-stub and
 * a random model file into the API's components folder. Downloads run after a 202, so WaitForAsync
 * polls the component list until a state appears.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Endpoints;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Infrastructure.Ai;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LorbeZo.Tests;

/// <summary>
/// AI jobs A1-A3 and the spike routes (P9) against the llama-server stand-in (stubs/llama-stub), which the engine
/// starts through a llama-server.exe script; components come from a signed manifest served on 127.0.0.1.
/// </summary>
public sealed class AiTests
{
    /// <summary>
    /// The demo offer's route prefix; every test using it starts with SeedDemoData=true through
    /// StartWithEngineAsync.
    /// </summary>
    private const string Offer = "/api/offers/off-demo-001";

    [Fact]
    public async Task Components_are_listed_downloaded_paused_resumed_and_verified()
    {
        // Declared before the api, so `await using` disposes it last and the files stay served
        // while the API shuts down.
        await using FileServer server = await FileServer.StartAsync();
        string root = Directory.CreateTempSubdirectory("lorbezo-test-").FullName;
        // 1 << 20 is 1 MiB of random bytes, so half of it, 524288 bytes, is what the gated first
        // transfer delivers.
        string manifest = WriteManifest(root, server, RandomNumberGenerator.GetBytes(1 << 20));
        // Gating the model makes its first rangeless GET send only the first half and then hang,
        // leaving the component in Downloading.
        server.Gated = "model.gguf";
        await using TestApi api = await TestApi.StartAsync(root, $"--LocalApi:AiManifestPath={manifest}");

        List<AiComponentDto> listed = await api.GetAsync<List<AiComponentDto>>("/api/ai/components");
        // Nothing is on disk under the fresh root yet, so the next line expects every component
        // NotInstalled.
        Assert.Equal(["engine-test", "model-test", "ocr-pol"], listed.Select(c => c.Id));
        Assert.All(listed, c => Assert.Equal(ComponentState.NotInstalled, c.State));

        // Each download request only queues the work and answers 202 Accepted; completion is
        // observed by polling.
        foreach (string id in new[] { "engine-test", "ocr-pol", "model-test" })
            Assert.Equal(HttpStatusCode.Accepted, (await api.SendAsync(HttpMethod.Post, $"/api/ai/components/{id}/download")).StatusCode);
        await WaitForAsync(api, "engine-test", ComponentState.Installed);
        await WaitForAsync(api, "ocr-pol", ComponentState.Installed);
        // The OCR component must land as pol.traineddata inside the folder AiSetupService reports.
        Assert.True(File.Exists(Path.Combine(api.Services.GetRequiredService<AiSetupService>().OcrDataFolder()!, "pol.traineddata")));

        // The model's server stops halfway: pause keeps the part, the next download asks for the rest.
        int half = server.Files["model.gguf"].Length / 2;
        // Waits for at least half; the gated server never sends more, so the count is exactly half
        // when paused.
        await WaitForAsync(api, "model-test", ComponentState.Downloading, half);
        await api.SendAsync<AiComponentDto>(HttpMethod.Post, "/api/ai/components/model-test/pause");
        // Pause keeps the partial file, so DownloadedBytes still reports the half already
        // received.
        Assert.Equal(half, (await WaitForAsync(api, "model-test", ComponentState.Paused)).DownloadedBytes);
        // This second GET carries a Range header, which FileServer serves with normal range
        // processing instead of the gate.
        await api.SendAsync(HttpMethod.Post, "/api/ai/components/model-test/download");
        await WaitForAsync(api, "model-test", ComponentState.Installed);
        // Ranges holds every request's Range header, empty for the first, so this proves the
        // resume asked from the half onwards, for 1 MiB bytes=524288-.
        Assert.Contains($"bytes={half}-", server.Ranges);

        // Verify hashes the installed file again and still finds it matching the manifest.
        Assert.Equal(ComponentState.Installed, (await api.SendAsync<AiComponentDto>(HttpMethod.Post, "/api/ai/components/model-test/verify")).State);
        // The downloaded engine and model run together.
        AiTestResult test = await api.SendAsync<AiTestResult>(HttpMethod.Post, "/api/ai/test");
        // The message is passed so a failed engine start shows why.
        Assert.True(test.Ok, test.Message);
        Assert.False(string.IsNullOrWhiteSpace(test.Sample));
    }

    [Fact]
    public async Task Rewrite_proposes_a_new_text_for_the_selected_fragment()
    {
        await using TestApi api = await StartWithEngineAsync();
        const string selection = "Pomieszczenia zabezpieczymy folią, a meble przesuniemy i okryjemy.";
        AiRewriteProposalDto proposal = await api.SendAsync<AiRewriteProposalDto>(HttpMethod.Post, Offer + "/ai/rewrite",
            new AiRewriteRequest("overview", selection, "Napisz to prościej.", null));
        Assert.Equal(selection, proposal.Original);
        Assert.False(string.IsNullOrWhiteSpace(proposal.Proposed));
        // No violations and CanApply true go together here; the FactGuard test below shows the
        // opposite case.
        Assert.Empty(proposal.Violations);
        Assert.True(proposal.CanApply);
    }

    [Fact]
    public async Task Sections_are_generated_as_server_sent_events()
    {
        await using TestApi api = await StartWithEngineAsync();
        List<(string Event, JsonElement Data)> events = await SectionsAsync(api, "overview");
        // One block was requested, so exactly one section-start/section pair sits between start
        // and done.
        Assert.Equal(["start", "section-start", "section", "done"], events.Select(e => e.Event));
        JsonElement section = events[2].Data;
        Assert.StartsWith("## Proponowane rozwiązanie", section.GetProperty("markdown").GetString());
        Assert.True(section.GetProperty("canApply").GetBoolean());
        // success counts generated sections: one asked for, one produced.
        Assert.Equal(1, events[3].Data.GetProperty("success").GetInt32());
    }

    [Fact]
    public async Task Products_are_proposed_from_the_brief_and_the_catalogue()
    {
        await using TestApi api = await StartWithEngineAsync();
        AiProductsDto products = await api.SendAsync<AiProductsDto>(HttpMethod.Post, Offer + "/ai/products");
        Assert.True(products.CandidateCount > 0);
        Assert.NotEmpty(products.Products);
        // usl-malowanie-scian is already in the demo offer, so it has to be proposed with
        // AlreadyInOffer set rather than dropped.
        Assert.Contains(products.Products, p => p.ProductId == "usl-malowanie-scian" && p.AlreadyInOffer);
    }

    [Fact]
    public async Task Spike_routes_give_the_demo_html_the_section_timing_and_no_pdf_without_the_desktop()
    {
        await using TestApi api = await StartWithEngineAsync();
        Assert.Contains("Proponowane rozwiązanie", await api.Client.GetStringAsync("/api/spike/offer/html"));
        JsonElement timing = await api.SendAsync<JsonElement>(HttpMethod.Post, "/api/spike/ai/section");
        // outputTokens is taken from the engine's usage counts, which llama-stub fills from the
        // tokens it wrote.
        Assert.True(timing.GetProperty("outputTokens").GetInt32() > 0);
        Assert.True(timing.GetProperty("section").TryGetProperty("markdown", out _));
        // Without the desktop host the PDF route answers 501 Not Implemented.
        Assert.Equal(HttpStatusCode.NotImplemented, (await api.SendAsync(HttpMethod.Post, "/api/spike/offer/pdf")).StatusCode);
    }

    [Fact]
    public async Task A_manifest_with_a_bad_signature_is_refused()
    {
        await using FileServer server = await FileServer.StartAsync();
        string root = Directory.CreateTempSubdirectory("lorbezo-test-").FullName;
        string manifest = WriteManifest(root, server, [1, 2, 3]);
        // A space appended after signing changes the signed bytes, so the ECDSA check over
        // components.json fails.
        File.AppendAllText(manifest, " ");
        await using TestApi api = await TestApi.StartAsync(root, $"--LocalApi:AiManifestPath={manifest}");
        // The refusal shows on the first manifest read, as 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await api.Client.GetAsync("/api/ai/components")).StatusCode);
    }

    [Fact]
    public async Task Verify_finds_a_corrupted_file_and_a_wrong_checksum_is_not_installed()
    {
        await using FileServer server = await FileServer.StartAsync();
        string root = Directory.CreateTempSubdirectory("lorbezo-test-").FullName;
        // The OCR entry gets a sha256 that the served file does not hash to, so its download fails
        // the check.
        string manifest = WriteManifest(root, server, RandomNumberGenerator.GetBytes(4096), ocrSha: new string('0', 64));
        await using TestApi api = await TestApi.StartAsync(root, $"--LocalApi:AiManifestPath={manifest}");

        await api.SendAsync(HttpMethod.Post, "/api/ai/components/model-test/download");
        await api.SendAsync(HttpMethod.Post, "/api/ai/components/ocr-pol/download");
        await WaitForAsync(api, "model-test", ComponentState.Installed);
        // A failed checksum leaves the component NotInstalled with ErrorCode "checksum", not
        // Corrupted.
        await WaitForAsync(api, "ocr-pol", ComponentState.NotInstalled, code: "checksum");

        string model = Path.Combine(root, "components", "models", "model.gguf");
        byte[] bytes = File.ReadAllBytes(model);
        // Flipping all bits of one byte keeps the size but changes the SHA-256, so only a real
        // hash check reports Corrupted.
        bytes[100] ^= 0xFF;
        File.WriteAllBytes(model, bytes);
        Assert.Equal(ComponentState.Corrupted, (await api.SendAsync<AiComponentDto>(HttpMethod.Post, "/api/ai/components/model-test/verify")).State);
    }

    [Fact]
    public async Task A_second_generation_while_one_runs_gets_409()
    {
        await using TestApi api = await StartWithEngineAsync();
        AiRewriteRequest request = new("overview", "Pomieszczenia zabezpieczymy folią", "Napisz krócej.", null);
        // The first call also starts the engine, so the other one meets it running.
        HttpResponseMessage[] answers = await Task.WhenAll(
            api.SendAsync(HttpMethod.Post, Offer + "/ai/rewrite", request),
            api.SendAsync(HttpMethod.Post, Offer + "/ai/rewrite", request));
        // Order() sorts the codes, so either call may win; 200 sorts before 409.
        Assert.Equal([HttpStatusCode.OK, HttpStatusCode.Conflict], answers.Select(a => a.StatusCode).Order());
    }

    [Fact]
    public async Task An_answer_past_the_token_limit_is_too_long()
    {
        await using TestApi api = await StartWithEngineAsync();
        LocalAiEngine engine = api.Services.GetRequiredService<LocalAiEngine>();
        // With a limit of 3, llama-stub's reply {"text":"…"} is cut after { " text, since it
        // counts each word and each punctuation mark as a token; its finish_reason "length" must
        // surface as ModelOutputTooLongException.
        await Assert.ThrowsAsync<ModelOutputTooLongException>(() => engine.CompleteJsonAsync(new ModelRequest(
            "System", "Napisz zdanie.", """{"type":"object","properties":{"text":{"type":"string"}}}""", 3, 0.2, 42), CancellationToken.None));
    }

    [Fact]
    public async Task FactGuard_violations_reach_the_generated_section()
    {
        await using TestApi api = await StartWithEngineAsync();
        JsonElement offer = await api.GetAsync<JsonElement>(Offer);
        // The stand-in writes the section's title into its text: a figure and a guarantee the offer's facts lack.
        JsonElement edited = await api.SendAsync<JsonElement>(HttpMethod.Post, Offer + "/blocks",
            new AddBlockRequest(offer.GetProperty("version").Deserialize<OfferVersionDto>(TestApi.Json)!, null, null, "Gwarancja 36 miesięcy"));
        // The block just added is the last one in the returned list.
        string blockId = edited.GetProperty("blocks").EnumerateArray().Last().GetProperty("id").GetString()!;

        JsonElement section = (await SectionsAsync(api, blockId)).Single(e => e.Event == "section").Data;
        List<string> kinds = [.. section.GetProperty("violations").EnumerateArray().Select(v => v.GetProperty("kind").GetString()!)];
        Assert.Contains("inventedNumber", kinds);
        Assert.Contains("inventedCommitment", kinds);
        // An invented figure or commitment turns canApply off even though the section was
        // generated.
        Assert.False(section.GetProperty("canApply").GetBoolean());
    }

    /// <summary>The demo data with an engine (the stand-in's launcher) and a model file where the default options look.</summary>
    private static async Task<TestApi> StartWithEngineAsync()
    {
        // A null root lets TestApi choose its own folder, read back below as api.Root.
        TestApi api = await TestApi.StartAsync(null, "--LocalApi:SeedDemoData=true");
        string components = Path.Combine(api.Root, "components");
        WriteEngine(Path.Combine(components, "engines", "llama-server-cpu-x64-test"));
        Directory.CreateDirectory(Path.Combine(components, "models"));
        // 1 KiB of random bytes is enough: llama-stub reads the model file whole before /health
        // reports ok and never parses it.
        File.WriteAllBytes(Path.Combine(components, "models", AiComponents.DefaultModelFile), RandomNumberGenerator.GetBytes(1024));
        return api;
    }

    /// <summary>llama-server.exe: a script that runs the stand-in (built beside the tests) in its own process.</summary>
    private static void WriteEngine(string folder)
    {
        Directory.CreateDirectory(folder);
        string exe = Path.Combine(folder, "llama-server.exe");
        // exec replaces the shell with the dotnet process, and "$@" passes -m, --host, --port and
        // the rest to llama-stub unchanged.
        File.WriteAllText(exe, $"#!/bin/sh\nexec dotnet \"{Path.Combine(AppContext.BaseDirectory, "llama-stub.dll")}\" \"$@\"\n");
        // Sets the execute bits; without them starting llama-server.exe fails.
        File.SetUnixFileMode(exe, (UnixFileMode)0b111_101_101);
    }

    /// <summary>A manifest of an engine zip, the given model and Debian's Polish OCR data, signed with the project's key.</summary>
    private static string WriteManifest(string root, FileServer server, byte[] model, string? ocrSha = null)
    {
        WriteEngine(Path.Combine(root, "engine-build"));
        // The engine component is served as a zip of that same launcher.
        ZipFile.CreateFromDirectory(Path.Combine(root, "engine-build"), Path.Combine(root, "engine.zip"));
        server.Files["llama-server.zip"] = File.ReadAllBytes(Path.Combine(root, "engine.zip"));
        server.Files["model.gguf"] = model;
        // The OCR bytes come from the system's tesseract-ocr-pol data, so the test machine must
        // have that package installed.
        server.Files["pol.traineddata"] = File.ReadAllBytes("/usr/share/tesseract-ocr/5/tessdata/pol.traineddata");

        // size and sha256 are computed from the served bytes unless sha overrides the digest.
        object Entry(string id, string kind, string name, string? sha = null) => new
        {
            id, kind, version = "1", url = server.Url(name), license = "test",
            sha256 = sha ?? Convert.ToHexStringLower(SHA256.HashData(server.Files[name])), size = server.Files[name].Length
        };
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            formatVersion = 1, issuedAt = DateTime.UtcNow,
            components = new[] { Entry("engine-test", "engine", "llama-server.zip"), Entry("model-test", "model", "model.gguf"), Entry("ocr-pol", "ocrData", "pol.traineddata", ocrSha) }
        });
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "manifest-signing-key.pem")));
        string path = Path.Combine(root, "manifest", "components.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, json);
        // The .sig file holds a base64 DER ECDSA signature over SHA-256 of exactly the bytes
        // written to components.json.
        File.WriteAllText(path + ".sig", Convert.ToBase64String(key.SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        return path;
    }

    private static async Task<AiComponentDto> WaitForAsync(TestApi api, string id, ComponentState state, long bytes = 0, string? code = null)
    {
        AiComponentDto component = null!;
        // 200 polls 100 ms apart give each wait about 20 seconds before TimeoutException.
        for (int i = 0; i < 200; i++)
        {
            component = (await api.GetAsync<List<AiComponentDto>>("/api/ai/components")).Single(c => c.Id == id);
            // bytes and code narrow the match: at least that many bytes downloaded, and the given
            // ErrorCode when code is set.
            if (component.State == state && component.DownloadedBytes >= bytes && (code is null || component.ErrorCode == code)) return component;
            await Task.Delay(100);
        }
        // The last record seen goes into the message to tell a stalled download from a wrong
        // state.
        throw new TimeoutException($"{id} never reached {state}: {component}");
    }

    private static async Task<List<(string Event, JsonElement Data)>> SectionsAsync(TestApi api, string blockId)
    {
        HttpResponseMessage response = await api.SendAsync(HttpMethod.Post, Offer + "/ai/sections", new AiSectionsRequest([blockId]));
        await TestApi.EnsureAsync(response);
        string stream = await response.Content.ReadAsStringAsync();
        // Each event is an "event: name" line and a "data: json" line separated from the next by a
        // blank line; the slices strip those prefixes, which holds while each event has one data
        // line.
        return [.. stream.Split("\n\n", StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split('\n', 2)).Select(p =>
            (p[0]["event: ".Length..], JsonDocument.Parse(p[1]["data: ".Length..]).RootElement))];
    }

    /// <summary>Serves component files on 127.0.0.1 with byte ranges; the gated file stops halfway until the client leaves.</summary>
    private sealed class FileServer : IAsyncDisposable
    {
        private WebApplication _app = null!;
        public ConcurrentDictionary<string, byte[]> Files { get; } = new();
        public ConcurrentQueue<string> Ranges { get; } = new();
        public string? Gated { get; set; }

        public static async Task<FileServer> StartAsync()
        {
            FileServer server = new();
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            server._app = builder.Build();
            server._app.MapGet("/files/{name}", server.ServeAsync);
            await server._app.StartAsync();
            return server;
        }

        /// <summary>
        /// Urls.First() carries the port chosen for :0, so URLs can only be built after StartAsync.
        /// </summary>
        public string Url(string name) => new Uri(new Uri(_app.Urls.First()), "files/" + name).ToString();

        private async Task ServeAsync(string name, HttpContext http)
        {
            byte[] data = Files[name];
            // Records every request's Range header, an empty string when there is none.
            Ranges.Enqueue(http.Request.Headers.Range.ToString());
            // Only a rangeless request for the gated file is held; the resume and all other files
            // get normal range handling.
            if (name != Gated || http.Request.Headers.Range.Count > 0)
            {
                await Results.Bytes(data, enableRangeProcessing: true).ExecuteAsync(http);
                return;
            }
            // Content-Length promises the whole file, so the client sees an unfinished body rather
            // than a complete short one.
            http.Response.ContentLength = data.Length;
            await http.Response.Body.WriteAsync(data.AsMemory(0, data.Length / 2));
            await http.Response.Body.FlushAsync();
            // Flushes the half to the client, then holds the request open until the client aborts,
            // as on pause.
            await Task.Delay(Timeout.Infinite, http.RequestAborted);
        }

        public async ValueTask DisposeAsync() => await _app.DisposeAsync();
    }
}
