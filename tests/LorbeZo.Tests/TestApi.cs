/*
 * Wraps one in-process local API host per instance. StartAsync builds it from command-line style
 * settings that put every data folder under one root, starts it on a free port, and then builds an
 * HttpClient on the bound address that carries the session header. GetAsync and typed SendAsync
 * pass every response through EnsureAsync, so an error status fails the test with the response
 * body; untyped SendAsync returns the raw response for status checks. StopAsync and DisposeAsync
 * split shutdown from folder cleanup so that a root can be restarted.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorbeZo.Local.Api;
using Microsoft.AspNetCore.Builder;

namespace LorbeZo.Tests;

/// <summary>
/// The local API as Program.cs starts it (LocalApi.Build, port 0), on temporary AppData and documents folders,
/// with an HTTP client that carries the session header.
/// </summary>
public sealed class TestApi : IAsyncDisposable
{
    /// <summary>
    /// Given to the host as its session token and sent as X-OB-Session, so every request through
    /// Client is authenticated.
    /// </summary>
    public const string Token = "test-session-token";

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) plus enums as camelCase strings;
    /// used for request bodies, responses and raw envelope files.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private TestApi(WebApplication app, string root, string appData, string documents)
    {
        App = app;
        Root = root;
        AppDataRoot = appData;
        DocumentsRoot = documents;
        // The constructor runs only after app.StartAsync, so the address reflects the port the
        // host actually bound for Port=0.
        BaseAddress = app.GetBaseAddress();
        Client = new HttpClient { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(60) };
        Client.DefaultRequestHeaders.Add("X-OB-Session", Token);
    }

    public WebApplication App { get; }
    public string Root { get; }
    public string AppDataRoot { get; }
    public string DocumentsRoot { get; }
    public Uri BaseAddress { get; }
    public HttpClient Client { get; }
    public IServiceProvider Services => App.Services;

    /// <summary>Starts an instance; <paramref name="root"/> reuses the folders of an earlier one (a restart).</summary>
    public static async Task<TestApi> StartAsync(string? root = null, params string[] args)
    {
        // Without a root a fresh "lorbezo-test-" temp folder is created; an earlier root brings
        // back that instance's data.
        root ??= Directory.CreateTempSubdirectory("lorbezo-test-").FullName;
        string appData = Path.Combine(root, "appdata"), documents = Path.Combine(root, "documents");
        // Extra arguments are spread after the fixed ones.
        WebApplication app = LocalApi.Build([
            "--LocalApi:Port=0", $"--LocalApi:SessionToken={Token}",
            $"--LocalApi:AppDataRoot={appData}", $"--LocalApi:DocumentsRoot={documents}",
            $"--LocalApi:ComponentsRoot={Path.Combine(root, "components")}", ..args]);
        await app.StartAsync();
        return new TestApi(app, root, appData, documents);
    }

    public async Task<T> GetAsync<T>(string url)
    {
        HttpResponseMessage response = await Client.GetAsync(url);
        await EnsureAsync(response);
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, object? body = null)
    {
        HttpRequestMessage request = new(method, url);
        // Serialized by the body's runtime type, so all properties of the actual object are sent;
        // a null body sends no content.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        return await Client.SendAsync(request);
    }

    /// <summary>Sends and reads the answer as T, failing with the body when the status is not a success.</summary>
    public async Task<T> SendAsync<T>(HttpMethod method, string url, object? body = null)
    {
        HttpResponseMessage response = await SendAsync(method, url, body);
        await EnsureAsync(response);
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    public static async Task EnsureAsync(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
            Assert.Fail($"{(int)response.StatusCode} {response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}: {await response.Content.ReadAsStringAsync()}");
    }

    /// <summary>Stops the host; the folders stay for a restart until <see cref="DisposeAsync"/> deletes them.</summary>
    public async Task StopAsync()
    {
        // Leaves Client and the folders in place.
        await App.StopAsync();
        await App.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        // The host may already be disposed by StopAsync, so ObjectDisposedException is ignored.
        try { await App.StopAsync(); await App.DisposeAsync(); } catch (ObjectDisposedException) { }
        // Clears pooled SQLite connections so they release the database files before the folder is
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A folder that cannot be deleted is left behind rather than failing the test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
