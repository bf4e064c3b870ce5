/*
 * Prints an HTML string to a PDF file in a hidden WebView2 controller on the dispatcher thread.
 * Attach supplies the shared environment and parent window, and ExportAsync fails until it has
 * run. The HTML loads with scripts disabled, the DevTools protocol's Page.printToPDF produces the
 * bytes, and they are written to a temporary file before replacing the output path.
 */
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using LorbeZo.Local.Core.Export;

namespace LorbeZo.Desktop.Host;

public sealed class WebView2PdfExporter : IPdfExporter
{
    private readonly Dispatcher _dispatcher;
    private CoreWebView2Environment? _environment;
    private IntPtr _parentWindow;

    /// Export runs on the dispatcher's UI thread so engine events are pumped.
    public WebView2PdfExporter(Dispatcher dispatcher) => _dispatcher = dispatcher;

    public void Attach(CoreWebView2Environment environment, IntPtr parentWindow)
    {
        _environment = environment;
        _parentWindow = parentWindow;
    }

    /// <summary>
    /// Unwrap makes the returned task finish when the export ends, not when the dispatcher starts
    /// it.
    /// </summary>
    public Task ExportAsync(string html, string outputPath, CancellationToken cancellationToken)
        => _dispatcher.InvokeAsync(() => ExportOnUiThreadAsync(html, outputPath, cancellationToken)).Task.Unwrap();

    private async Task ExportOnUiThreadAsync(string html, string outputPath, CancellationToken cancellationToken)
    {
        if (_environment is null)
        {
            throw new InvalidOperationException("Silnik WebView2 nie jest jeszcze gotowy.");
        }

        // No controller options are passed, so this uses the environment's default profile, unlike
        // page capture.
        var controller = await _environment.CreateCoreWebView2ControllerAsync(_parentWindow);
        try
        {
            controller.IsVisible = false;
            var core = controller.CoreWebView2;
            core.Settings.IsScriptEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;

            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A failed navigation resolves false and triggers the error below; a 30-second timeout
            // throws TimeoutException.
            core.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            core.NavigateToString(html);
            if (!await loaded.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken))
            {
                throw new InvalidOperationException("Nie udało się przygotować dokumentu do eksportu.");
            }

            // preferCSSPageSize lets @page rules in the HTML set the paper size.
            var options = JsonSerializer.Serialize(new
            {
                printBackground = true,
                preferCSSPageSize = true,
                landscape = false,
                generateTaggedPDF = true,
                generateDocumentOutline = true,
            });
            var result = await core.CallDevToolsProtocolMethodAsync("Page.printToPDF", options);
            using var payload = JsonDocument.Parse(result);
            var bytes = Convert.FromBase64String(payload.RootElement.GetProperty("data").GetString()!);
            // The output path is replaced only by the move, after all bytes are on disk.
            var temp = outputPath + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes, cancellationToken);
            File.Move(temp, outputPath, overwrite: true);
        }
        finally
        {
            // Runs on every path so each export's controller is closed.
            controller.Close();
        }
    }
}
