using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HostFiltering;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using LorbeZo.Contracts;
using LorbeZo.Local.Api.Endpoints;
using LorbeZo.Local.Api.Licensing;
using LorbeZo.Local.Api.Offers;
using LorbeZo.Local.Api.Security;
using LorbeZo.Local.Api.Sources;
using LorbeZo.Local.Api.Sync;
using LorbeZo.Local.Api.Spike;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.App;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Infrastructure;
using LorbeZo.Local.Infrastructure.Ai;
using LorbeZo.Local.Infrastructure.Documents;
using LorbeZo.Local.Infrastructure.Licensing;
using LorbeZo.Local.Infrastructure.Settings;

namespace LorbeZo.Local.Api;

/// <summary>Configuration of the local API host.</summary>
public sealed class LocalApiOptions
{
    public const string SectionName = "LocalApi";

    /// <summary>Port on localhost. 0 means "an ephemeral one".</summary>
    public int Port { get; set; }

    /// <summary>Path to the client build (published static files).</summary>
    public string? StaticFilesRoot { get; set; }

    /// <summary>Override of the documents folder (default: the saved setting, then the user's default).</summary>
    public string? DocumentsRoot { get; set; }

    /// <summary>The AppData folder — settings, the database and backups live here. Left empty, the current user's default.</summary>
    public string? AppDataRoot { get; set; }

    /// <summary>The components folder — llama.cpp and the model live here.</summary>
    public string? ComponentsRoot { get; set; }

    /// <summary>Path to the components manifest (pinned versions, URLs and hashes).</summary>
    public string? AiManifestPath { get; set; }

    /// <summary>The worker command. If empty: the default command.</summary>
    public string[]? WorkerCommand { get; set; }

    /// <summary>Seeds local demo data.</summary>
    public bool SeedDemoData { get; set; }

    /// <summary>
    /// Session token. Read and kept in memory at startup (from the configuration),
    /// never logged. The native host passes its own via configuration/args.
    /// </summary>
    public string SessionToken { get; set; } = "";

    /// <summary>Dev Origins (CORS) allowed for the local Vite client. Empty array in production.</summary>
    public string[] AllowedDevOrigins { get; set; } = [];
}

/// <summary>
/// Composition of the local API host. All the wiring lives here, so Program.cs is one point
/// and the Native host (HTTP owned by the application) reuses the exact same stack without a second copy.
/// </summary>
public static class LocalApi
{
    /// <summary>
    /// The build-time OpenAPI document generator loads this host only to read its document —
    /// it must not start the storage or any background work.
    /// </summary>
    private static bool IsGeneratingDocument =>
        Assembly.GetEntryAssembly()?.GetName().Name == "GetDocument.Insider";

    /// <param name="configure">
    /// Whoever assembles the host may adjust the host builder afterwards.
    /// </param>
    public static WebApplication Build(string[] args, Action<LocalApiOptions>? configureOptions = null,
        Action<WebApplicationBuilder>? configure = null)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        LocalApiOptions options = new();
        builder.Configuration.GetSection(LocalApiOptions.SectionName).Bind(options);
        configureOptions?.Invoke(options);
        builder.Services.AddSingleton(Microsoft.Extensions.Options.Options.Create(options));

        DataPaths defaultPaths = DataPaths.ForCurrentUser();

        // All local infrastructure is assembled by one shared extension method.
        // A saved documents root equal to the legacy one is discarded.
        string appData = Path.GetFullPath(options.AppDataRoot ?? defaultPaths.AppDataRoot);
        string? savedRoot = new AppSettingsStore(appData).Load().DocumentsRoot;
        if (savedRoot is not null && string.Equals(
                Path.GetFullPath(savedRoot), ProductFolders.LegacyDocumentsRoot(), StringComparison.OrdinalIgnoreCase))
            savedRoot = null;

        DataPaths paths = new(
            Path.GetFullPath(options.DocumentsRoot ?? savedRoot ?? defaultPaths.DocumentsRoot),
            appData,
            options.ComponentsRoot is null ? null : Path.GetFullPath(options.ComponentsRoot));

        builder.Services.AddLocalInfrastructure(paths);

        // Initialization of the storage at startup — skipped while the OpenAPI document is generated.
        if (!IsGeneratingDocument) builder.Services.AddHostedService<StorageStartup>();

        // Offers: the API projection of the Core document.
        builder.Services.AddSingleton<OfferDetailBuilder>();
        builder.Services.AddSingleton<OfferLineMapper>();

        // Sources: the service, the URL guard and the background processor.
        builder.Services.AddSingleton<SourceService>();
        // The guard uses its default resolver.
        builder.Services.AddSingleton(_ => new UrlGuard());
        if (!IsGeneratingDocument) builder.Services.AddHostedService<SourceProcessor>();

        // Components: declared ones (the manifest), fitted ones (the layout in AppData).
        builder.Services.AddSingleton(new AiManifestSource(
            options.AiManifestPath ?? Path.Combine(AppContext.BaseDirectory, "ai", "components.json"),
            AiManifestSource.EmbeddedKeys()));
        builder.Services.AddSingleton(_ => new ComponentManager(paths, new HttpClient { Timeout = Timeout.InfiniteTimeSpan }));
        builder.Services.AddSingleton<AiSetupService>();

        // The engine takes the installed options, falling back to the defaults.
        builder.Services.AddSingleton(sp => new LocalAiEngine(() =>
        {
            try { return sp.GetRequiredService<AiSetupService>().InstalledDefaults()
                         ?? AiComponents.DefaultOptions(paths); }
            catch (ComponentException) { return AiComponents.DefaultOptions(paths); }
        }));
        builder.Services.AddSingleton<ILocalModelClient>(sp => sp.GetRequiredService<LocalAiEngine>());
        builder.Services.AddSingleton<AiOperations>();

        // The document worker: the configured command, or the default one, and the pieces
        // it reads documents with.
        builder.Services.AddSingleton(options.WorkerCommand is { Length: > 0 } workerCommand
            ? new DocumentWorkerCommand(workerCommand[0], workerCommand[1..])
            : DocumentWorkerCommand.Default());
        builder.Services.AddSingleton(sp => new OcrDataSource(() =>
            // The OCR data folder is resolved from the fitted components on each use.
            sp.GetRequiredService<AiSetupService>().OcrDataFolder()));
        builder.Services.AddSingleton<DocumentTextExtractor>();

        builder.Services.AddSingleton<LorbeZo.Local.Infrastructure.Imports.PdfCatalogImportService>();

        // Licensing: endpoint of the license server + where the client keeps the current license.
        LicenseOptions licenseOptions = builder.Configuration.GetSection("License").Get<LicenseOptions>() ?? new LicenseOptions();
        builder.Services.AddSingleton(licenseOptions);
        builder.Services.AddSingleton(new LicenseStore(Path.Combine(paths.AppDataRoot, "license.json")));
        // Off Windows there is no DPAPI: the Data Protection stand-in (stubs/SecretProtector) keeps its keys in AppData.
        if (OperatingSystem.IsWindows()) builder.Services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
        else builder.Services.AddSingleton<ISecretProtector>(new DataProtectionSecretProtector(paths.AppDataRoot));
        if (!string.IsNullOrEmpty(licenseOptions.ServerUrl))
            builder.Services.AddSingleton<ILicenseClient>(_ => new LicenseClient(new HttpClient
                {
                    BaseAddress = new Uri(licenseOptions.ServerUrl.EndsWith('/') ? licenseOptions.ServerUrl : licenseOptions.ServerUrl + "/"),
                    Timeout = TimeSpan.FromSeconds(20)
                }));
        builder.Services.AddSingleton(sp => new LicenseService(sp.GetRequiredService<LicenseOptions>(), sp.GetRequiredService<LicenseStore>(), sp.GetRequiredService<ISecretProtector>(), sp.GetService<ILicenseClient>(), sp.GetRequiredService<TimeProvider>()));

        if (!IsGeneratingDocument)
        {
            builder.Services.AddHostedService<LorbeZo.Local.Api.Licensing.LicenseRenewalService>();
            builder.Services.AddHostedService<SyncBackgroundWorker>();
        }

        // Updates: none are offered yet.
        builder.Services.AddSingleton<IUpdateService>(new NoUpdates(AppInfo.Version));

        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.Port));

        builder.Services.Configure<HostFilteringOptions>(o =>
        {
            o.AllowedHosts = ["127.0.0.1", "localhost"];
            o.AllowEmptyHosts = false;
        });

        builder.Services.AddOpenApi();
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
            o.SerializerOptions.NumberHandling = JsonNumberHandling.Strict;
        });

        builder.Services.AddProblemDetails();
        builder.Services.AddExceptionHandler<DomainExceptionHandler>();

        configure?.Invoke(builder);

        WebApplication app = builder.Build();

        app.UseExceptionHandler();
        app.UseHostFiltering();
        app.UseMiddleware<SessionGuardMiddleware>();
        app.UseRouting();

        // The license guard runs after routing.
        app.UseMiddleware<LicenseGuardMiddleware>();

        string? staticFilesRoot = options.StaticFilesRoot;
        if (staticFilesRoot is not null && Directory.Exists(staticFilesRoot))
        {
            PhysicalFileProvider files = new(staticFilesRoot);
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = files });

            app.MapFallback(async context =>
            {
                PathString requestPath = context.Request.Path;
                bool isClientRoute = HttpMethods.IsGet(context.Request.Method)
                    && !requestPath.StartsWithSegments("/api")
                    && !requestPath.StartsWithSegments("/render")
                    && !Path.HasExtension(requestPath.Value);

                if (isClientRoute)
                {
                    context.Response.ContentType = "text/html; charset=utf-8";
                    await context.Response.SendFileAsync(files.GetFileInfo("index.html"));
                }
                else
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                }
            });
        }

        if (app.Environment.IsDevelopment())
            app.MapOpenApi("/openapi/{documentName}.json");

        app.MapGet("/api/health", () => new HealthResponse("ok", AppInfo.Version)).WithName("getHealth");
        app.MapAppEndpoints();
        app.MapLicenseEndpoints();
        app.MapSettingsEndpoints();
        app.MapOfferEndpoints();
        app.MapOfferEditEndpoints();
        app.MapOfferPublishEndpoints();
        app.MapBrandEndpoints();
        app.MapAiEndpoints();
        app.MapAiOfferEndpoints();
        app.MapImportEndpoints();
        app.MapSourceEndpoints();
        app.MapDuplicateEndpoints();
        app.MapCatalogEndpoints();
        app.MapClientEndpoints();
        app.MapSyncEndpoints();
        // Data spike endpoints.
        app.MapSpikeEndpoints();

        return app;
    }

    /// <summary>The address the host is actually listening on (e.g. for the "open in browser" mode).</summary>
    public static Uri GetBaseAddress(this WebApplication app) => new(app.Urls.First());
}
