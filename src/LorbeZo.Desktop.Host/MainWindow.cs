using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using LorbeZo.Local.Infrastructure;

namespace LorbeZo.Desktop.Host;

/// <summary>
/// The one window: a WebView2 showing the app served by the in-process API. The session
/// token travels only as the <c>X-OB-Session</c> header of requests to the API's own
/// <c>/api</c> and <c>/render</c> addresses; other addresses open in the system browser.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly Uri _appBase;
    private readonly string _origin;
    private readonly string _token;
    private readonly DataPaths _paths;
    private readonly WebView2PdfExporter _pdfExporter;
    private readonly HostStartupOptions _startup;
    private readonly VelopackUpdates _updates;
    private readonly WebView2PageCapture _pageCapture;
    private readonly WebView2 _webView = new();
    private bool _selfTestStarted;

    public MainWindow(Uri appBase, string token, DataPaths paths, WebView2PdfExporter pdfExporter,
        HostStartupOptions startup, VelopackUpdates updates, WebView2PageCapture pageCapture)
    {
        _appBase = appBase;
        // Scheme, host and port of the API only; every navigation is compared against this.
        _origin = appBase.GetLeftPart(UriPartial.Authority);
        _token = token;
        _paths = paths;
        _pdfExporter = pdfExporter;
        _startup = startup;
        _updates = updates;
        _pageCapture = pageCapture;

        Title = "Ofertify";
        Width = 1280;
        Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = _webView;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Browser data lives under the app data root, so an --app-data override moves it too.
            var environment = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(_paths.AppDataRoot, "webview2"));
            await _webView.EnsureCoreWebView2Async(environment);
            var core = _webView.CoreWebView2;

            var hwnd = new WindowInteropHelper(this).Handle;
            // Both need the native window handle, which exists only once the window has loaded.
            _pdfExporter.Attach(environment, hwnd);
            _pageCapture.Attach(hwnd);

            // Only these two paths get the session header; other files from the same origin are
            // requested without it.
            core.AddWebResourceRequestedFilter(_origin + "/api/*", CoreWebView2WebResourceContext.All);
            core.AddWebResourceRequestedFilter(_origin + "/render/*", CoreWebView2WebResourceContext.All);
            // The host adds the token to each matching request, so page code never has to carry
            // it.
            core.WebResourceRequested += (_, args) => args.Request.Headers.SetHeader("X-OB-Session", _token);
            core.NavigationStarting += (_, args) =>
            {
                // Same-origin navigations proceed. Everything else is cancelled and handed to the
                // system browser.
                if (IsOwn(args.Uri)) return;
                args.Cancel = true;
                OpenExternally(args.Uri);
            };
            core.NewWindowRequested += (_, args) =>
            {
                // Handled suppresses every new window: own addresses load in this one, others go
                // to the system browser.
                args.Handled = true;
                if (IsOwn(args.Uri)) core.Navigate(args.Uri);
                else OpenExternally(args.Uri);
            };
            core.NavigationCompleted += OnNavigationCompleted;

            core.Navigate(_appBase.AbsoluteUri);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(
                "Brak środowiska Microsoft Edge WebView2 Runtime. Zainstaluj je i uruchom aplikację ponownie.",
                "Ofertify", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown(1);
        }
    }

    // The self-test runs once, after the app's first page has loaded.
    private async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Only self-test runs react here. The flag stops later navigations from starting the test
        // again.
        if (_startup.SelfTestDirectory is not { } directory || _selfTestStarted) return;
        _selfTestStarted = true;
        var code = await SelfTest.RunAsync(_webView.CoreWebView2, _appBase, _token, _pdfExporter, directory,
            _startup.SelfTestAi, _updates, _startup, _pageCapture);
        Application.Current.Shutdown(code);
    }

    /// <summary>
    /// Authority match ignores case. Relative or malformed addresses count as foreign.
    /// </summary>
    private bool IsOwn(string uri) =>
        Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
        && string.Equals(parsed.GetLeftPart(UriPartial.Authority), _origin, StringComparison.OrdinalIgnoreCase);

    private static void OpenExternally(string uri)
    {
        // Only http, https and mailto reach the shell; any other scheme is silently dropped.
        if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.Scheme is "https" or "http" or "mailto")
            Process.Start(new ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true });
    }
}
