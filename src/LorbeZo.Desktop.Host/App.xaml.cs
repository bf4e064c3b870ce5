/*
 * Starts the desktop application. It optionally waits for a previous instance to exit, then
 * creates a random session token and resolves the data folders from command-line options,
 * environment variables or per-user defaults. It then builds the local API with desktop-specific
 * services, starts it, and opens the main window against the API's address using that token.
 * `_api` and `_selfTest` are set during startup and read on exit, where an automatic backup and
 * the API shutdown run on a background task bounded by a three-minute wait.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using LorbeZo.Contracts;
using LorbeZo.Local.Api;
using LorbeZo.Local.Core.App;
using LorbeZo.Local.Core.Export;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Infrastructure;
using LorbeZo.Local.Infrastructure.Backup;

namespace LorbeZo.Desktop.Host;

public partial class App : Application
{
    // Reads a non-empty value baked into the assembly's AssemblyMetadata at build time.
    private static string? BuildSetting(string key) => typeof(App).Assembly
        .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
        .Cast<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == key && !string.IsNullOrWhiteSpace(a.Value))?.Value;


    /// <summary>
    /// Assigned only once `LocalApi.Build` returns; if startup fails before that, it stays null and
    /// `OnExit` skips backup and shutdown.
    /// </summary>
    private WebApplication? _api;
    /// <summary>
    /// Kept so `OnExit` can skip the automatic backup during self-test runs.
    /// </summary>
    private bool _selfTest;

    // Wait for a process to exit with a hard upper bound, so a wedged instance
    // can't block startup forever.
    private static async Task WaitForExitAsync(int pid)
    {
        try
        {
            // `GetProcessById` throws `ArgumentException` when no process has this id, and
            // cancellation after 30 seconds throws `OperationCanceledException`; the filter below
            // swallows both so startup continues.
            using var previous = Process.GetProcessById(pid);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await previous.WaitForExitAsync(timeout.Token);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OperationCanceledException)
        {
            // The previous process already exited before we looked, or the upper bound expired.
        }
    }

    /// <summary>
    /// Because this is `async void`, nothing observes its exceptions, so the catch-all below
    /// reports the failure and shuts down with exit code 1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var startup = HostStartupOptions.Parse(e.Args);

        try
        {
            // Wait for the previous instance to exit, bounded so a missing parent can't
            // strand this process.
            if (startup.WaitForPid is { } pid)
                await WaitForExitAsync(pid);

            // The session token is a secret: it lets a caller on the loopback port
            // drive the API, so it must never be predictable.
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var updates = new VelopackUpdates(BuildSetting("UpdateSource"), AppInfo.Version);
            var pdfExporter = new WebView2PdfExporter(Dispatcher);
            var documentsOverride = startup.DocumentsRoot
                ?? Environment.GetEnvironmentVariable("LORBEZO_DOCUMENTS");
            var appDataOverride = startup.AppDataRoot
                ?? Environment.GetEnvironmentVariable("LORBEZO_APP_DATA");
            // Legacy folders are migrated only when neither root is overridden, so custom or test
            // data locations are left alone.
            if (documentsOverride == null && appDataOverride == null)
                ProductFolders.MigrateLegacyFolders();
            var paths = DataPaths.ForCurrentUser();
            // An override from the command line or the environment wins over the per-user default,
            // and the same value reaches `MainWindow` through `paths with`.
            var appDataRoot = appDataOverride ?? paths.AppDataRoot;
            // Self-test source pages are prepared only when a self-test directory is given;
            // otherwise page capture gets a null host and null pages.
            var selfTestSourcePages = startup.SelfTestDirectory == null
                ? null
                : SelfTest.PrepareSourcePages();
            var pageCapture = new WebView2PageCapture(
                Dispatcher,
                Path.Combine(appDataRoot, "webview2-sources"),
                new UrlGuard(null),
                selfTestSourcePages == null ? null : SelfTest.SourceHost,
                selfTestSourcePages);
            var licenseServerUrl = BuildSetting("LicenseServerUrl");
            // License enforcement arguments are passed only when build metadata holds a server URL
            // and this is not a self-test run; otherwise the API gets an empty argument list.
            var apiArgs = licenseServerUrl != null && startup.SelfTestDirectory == null
                ? new[] { "--License:Mode=Enforced", $"--License:ServerUrl={licenseServerUrl}" }
                : Array.Empty<string>();
            _api = LocalApi.Build(apiArgs, options =>
            {
                // Port 0 lets the OS pick a free port, and the actual address is read back with
                // `GetBaseAddress` after `StartAsync`.
                options.Port = 0;
                options.SessionToken = token;
                options.StaticFilesRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
                options.DocumentsRoot = documentsOverride;
                options.AppDataRoot = appDataOverride;
                // Workers are started by relaunching this same executable with `--worker`.
                options.WorkerCommand = [Environment.ProcessPath!, "--worker"];
            }, builder =>
            {
                // These same instances are also handed to `MainWindow`, so the window and the API
                // share one exporter, page capture and update service.
                builder.Services.AddSingleton<IPdfExporter>(pdfExporter);
                builder.Services.AddSingleton<IWebPageCapture>(pageCapture);
                builder.Services.AddSingleton<IDesktopShell, WindowsDesktopShell>();
                builder.Services.AddSingleton<IAppHost>(new DesktopAppHost(Dispatcher));
                builder.Services.AddSingleton<IUpdateService>(updates);
            });
            _selfTest = startup.SelfTestDirectory != null;
            await _api.StartAsync();

            var window = new MainWindow(_api.GetBaseAddress(), token, paths with { AppDataRoot = appDataRoot }, pdfExporter, startup,
                updates, pageCapture);
            MainWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Nie udało się uruchomić aplikacji.\n\n" + ex.Message,
                "Ofertify", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_api is { } api)
        {
            // Running on the thread pool means the awaits inside don't try to resume on the UI
            // thread, which is blocked by `Wait` below.
            Task.Run(async () =>
            {
                if (!_selfTest)
                {
                    try
                    {
                        // The backup gets up to two minutes and the stop five seconds, both inside
                        // the three-minute outer wait; if that wait runs out, exit continues
                        // anyway.
                        using var backupTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                        await api.Services.GetRequiredService<BackupManager>()
                            .CreateAutomaticIfDueAsync(backupTimeout.Token);
                    }
                    catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        Trace.TraceWarning($"Automatic backup failed: {ex.Message}");
                    }
                }
                // Stopping runs after the backup, so the backup can still resolve `BackupManager`
                // from the running API's services.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await api.StopAsync(timeout.Token);
                await api.DisposeAsync();
            }).Wait(TimeSpan.FromMinutes(3));
        }
        base.OnExit(e);
    }
}
