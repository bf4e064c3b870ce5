/*
 * Loads a page in a hidden, private-mode WebView2 controller, waits for its text to stop changing,
 * and returns the visible text blocks, title, final address and a PNG preview. CaptureAsync checks
 * the address with the guard, then admits one capture at a time through a semaphore and runs the
 * work on the dispatcher thread; Attach must already have supplied a parent window. During
 * loading, every request goes through AllowedAsync, and navigations must pass the guard's form
 * check. Popups, permissions, downloads and auth prompts are refused. After navigation, outcomes
 * map to WebCaptureFailure values, then the extraction script runs and the final address is
 * checked again before the preview.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Desktop.Host;
/// <summary>
/// Renders a source the way a browser will and extracts its visible text.
/// Runs on the UI thread; isolated profile (no cookies or credentials); every
/// sub-resource is re-validated against the same guard.
/// </summary>
public sealed class WebView2PageCapture : IWebPageCapture
{
    /// <summary>
    /// Upper bound on waiting for NavigationCompleted; running past it becomes a Timeout failure.
    /// </summary>
    public static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Upper bound on SettleAsync polling; once it passes, extraction runs on whatever the page
    /// holds by then.
    /// </summary>
    public static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Caps the preview clip height in pixels; the extraction script caps the reported height at
    /// the same 8000.
    /// </summary>
    public const int MaxPreviewHeight = 8_000;

    /// <summary>What the page looks like once scripts have settled. Blocks are
    /// emitted in document order and table rows keep their cells together.</summary>
    private const string ExtractScript = """
(() => {
  const skip = 'script,style,noscript,template,svg,nav,footer,aside,[role=navigation],[aria-hidden=true]';
  const visible = el => { const s = getComputedStyle(el); return s.display !== 'none' && s.visibility !== 'hidden'; };
  const norm = t => (t || '').replace(/\s+/g, ' ').trim();
  const out = [];
  const nodes = document.body ? document.body.querySelectorAll('h1,h2,h3,h4,h5,h6,p,li,tr,blockquote,pre,dt,dd,figcaption,caption') : [];
  for (const el of nodes) {
    if (out.length >= 4000) break;
    if (el.closest(skip) || !visible(el)) continue;
    if (el.tagName === 'LI' && el.querySelector('p,ul,ol')) continue;
    let text;
    if (el.tagName === 'TR') text = Array.from(el.cells).map(c => norm(c.innerText)).filter(Boolean).join(' | ');
    else { if (el.closest('tr')) continue; text = norm(el.innerText); }
    if (!text) continue;
    const kind = /^H[1-6]$/.test(el.tagName) ? 'h' : el.tagName === 'TR' ? 'row' : el.tagName.toLowerCase();
    out.push({ kind, text: text.slice(0, 4000) });
  }
  const body = document.body ? document.body.innerText || '' : '';
  if (out.reduce((n, b) => n + b.text.length, 0) < Math.min(200, norm(body).length / 2)) {
    out.length = 0;
    for (const line of body.split('\n')) { const t = norm(line); if (t) out.push({ kind: 'p', text: t.slice(0, 4000) }); if (out.length >= 4000) break; }
  }
  const captcha = !!document.querySelector('iframe[src*="recaptcha"],iframe[src*="hcaptcha"],iframe[src*="turnstile"],.g-recaptcha,.h-captcha,.cf-turnstile,#challenge-form')
    || /just a moment|attention required|verify you are human/i.test(document.title);
  const password = Array.from(document.querySelectorAll('input[type=password]')).some(visible);
  return { title: document.title || '', url: location.href, blocks: out, captcha, password, length: norm(body).length,
           width: Math.min(document.documentElement.scrollWidth, 1600), height: Math.min(document.documentElement.scrollHeight, 8000) };
})()
""";

    private readonly Dispatcher _dispatcher;
    private readonly string _userDataFolder;
    private readonly UrlGuard _guard;
    /// <summary>
    /// When set, https requests to this host skip the guard and are served from _selfTestFolder.
    /// </summary>
    private readonly string? _selfTestHost;
    private readonly string? _selfTestFolder;
    /// <summary>
    /// Created on the first capture and reused by later ones; each capture still gets its own
    /// controller.
    /// </summary>
    private CoreWebView2Environment? _environment;
    /// <summary>
    /// Zero until Attach runs, and a capture started before then throws.
    /// </summary>
    private IntPtr _parentWindow;
    /// <summary>
    /// Held for the whole UI-thread capture, not just its start, so captures never overlap.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    /// Capture is marshalled to the dispatcher's UI thread so engine events are
    /// pumped, and serialised so only one capture runs at a time.
    public WebView2PageCapture(
        Dispatcher dispatcher,
        string userDataFolder,
        UrlGuard guard,
        string? selfTestHost = null,
        string? selfTestFolder = null)
    {
        _dispatcher = dispatcher;
        _userDataFolder = userDataFolder;
        _guard = guard;
        _selfTestHost = selfTestHost;
        _selfTestFolder = selfTestFolder;
    }

    /// <summary>
    /// Must be called before any capture, since controllers are created as children of this window.
    /// </summary>
    public void Attach(IntPtr parentWindow)
    {
        _parentWindow = parentWindow;
    }

    /// <summary>
    /// The guard check runs before waiting on the semaphore, so a refused address fails at once
    /// without queueing behind another capture.
    /// </summary>
    public async Task<WebCapture> CaptureAsync(Uri url, CancellationToken cancellationToken)
    {
        // Self-test hosts skip the guard; every other address is checked
        // before the engine is touched.
        if (!IsSelfTest(url) && !await _guard.IsAllowedAsync(url, cancellationToken))
        {
            throw WebCaptureException.For(WebCaptureFailure.Blocked);
        }

        await _one.WaitAsync(cancellationToken);
        try
        {
            // InvokeAsync wraps the async method's Task in a DispatcherOperation; Unwrap yields
            // the inner task, so the await lasts until the capture ends rather than until it has
            // merely started.
            return await _dispatcher.InvokeAsync(() => CaptureOnUiThreadAsync(url, cancellationToken)).Task.Unwrap();
        }
        finally
        {
            // Released in finally so a failed capture does not lock out later ones; a cancelled
            // WaitAsync throws before the try and never acquires it.
            _one.Release();
        }
    }

    /// <summary>
    /// Only https addresses whose IDN host equals the configured host, ignoring case, count; with
    /// no host configured nothing is a self-test.
    /// </summary>
    private bool IsSelfTest(Uri url) =>
        _selfTestHost is not null
        && url.Scheme == Uri.UriSchemeHttps
        && url.IdnHost.Equals(_selfTestHost, StringComparison.OrdinalIgnoreCase);

    private async Task<bool> AllowedAsync(string uri, System.Collections.Concurrent.ConcurrentDictionary<string, Task<bool>> hosts)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
        {
            return false;
        }
        // Embedded documents carry no network request of their own.
        if (parsed.Scheme is "data" or "blob" or "about")
        {
            return true;
        }
        if (IsSelfTest(parsed))
        {
            return true;
        }
        if (!UrlGuard.IsAllowedForm(parsed))
        {
            return false;
        }
        // GetOrAdd stores one task per key, so concurrent requests to the same origin await the
        // same lookup; it uses CancellationToken.None, so cancelling the capture does not cancel a
        // pending lookup.
        return await hosts.GetOrAdd(parsed.Scheme + "://" + parsed.IdnHost, _ => _guard.IsAllowedAsync(parsed, CancellationToken.None));
    }

    private async Task<WebCapture> CaptureOnUiThreadAsync(Uri url, CancellationToken cancellationToken)
    {
        // Controllers need a parent window, so a capture before Attach fails here.
        if (_parentWindow == IntPtr.Zero)
        {
            throw new InvalidOperationException("Okno aplikacji nie jest jeszcze gotowe.");
        }
        // One environment is shared; each capture gets its own private-mode
        // controller on the "sources" profile.
        _environment ??= await CoreWebView2Environment.CreateAsync(null, _userDataFolder);

        // In-private mode keeps cookies and storage from outliving this controller.
        var options = _environment.CreateCoreWebView2ControllerOptions();
        options.ProfileName = "sources";
        options.IsInPrivateModeEnabled = true;
        var controller = await _environment.CreateCoreWebView2ControllerAsync(_parentWindow, options);
        // blocked is set when the main document request is refused or a top-level navigation is
        // cancelled; login is set by a basic-auth prompt. Both are read only after navigation
        // completes.
        var blocked = false;
        var login = false;
        // One verdict per origin: embedded documents can issue hundreds of
        // sub-resource requests and each one resolving the host again would
        // stall the page.
        var hosts = new System.Collections.Concurrent.ConcurrentDictionary<string, Task<bool>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The fixed 1280x900 bounds give the hidden page a viewport, so getComputedStyle
            // visibility checks and scroll sizes have real values.
            controller.IsVisible = false;
            controller.Bounds = new System.Drawing.Rectangle(0, 0, 1280, 900);
            var core = controller.CoreWebView2;
            var settings = core.Settings;
            // Scripts stay on so the page renders as in a browser, while host objects, web
            // messages, dev tools, dialogs and autofill are all switched off.
            settings.IsScriptEnabled = true;
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            if (_selfTestHost is not null && _selfTestFolder is not null)
            {
                // Deny keeps pages from other origins from loading files through the mapped host.
                core.SetVirtualHostNameToFolderMapping(_selfTestHost, _selfTestFolder, CoreWebView2HostResourceAccessKind.Deny);
            }

            // The "*" filter with every resource context sends all requests, sub-resources
            // included, to the handler below.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += async (_, e) =>
            {
                // The deferral holds the request until the awaited verdict is in; Complete sits in
                // finally so a request is never left waiting.
                var deferral = e.GetDeferral();
                try
                {
                    if (!await AllowedAsync(e.Request.Uri, hosts))
                    {
                        // Only a refused main-document request marks the whole capture blocked; a
                        // refused image or script just gets a 403 and the page still loads.
                        blocked |= e.ResourceContext == CoreWebView2WebResourceContext.Document;
                        e.Response = _environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
                    }
                }
                finally
                {
                    deferral.Complete();
                }
            };
            // Top-level navigations, redirects included, must pass the guard's
            // form check.
            core.NavigationStarting += (_, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)
                    || (!IsSelfTest(target) && !UrlGuard.IsAllowedForm(target)))
                {
                    blocked = true;
                    e.Cancel = true;
                }
            };
            // Frames may also be about: or data: documents; a cancelled frame does not set
            // blocked, so the rest of the page is still captured.
            core.FrameNavigationStarting += (_, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target)
                    || target.Scheme is not ("about" or "data")
                    && !IsSelfTest(target)
                    && !UrlGuard.IsAllowedForm(target))
                {
                    e.Cancel = true;
                }
            };
            // No popups, downloads, credential prompts or devices: a source page
            // has nothing legitimate to ask for and must not be able to.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
            core.BasicAuthenticationRequested += (_, e) =>
            {
                // The prompt is cancelled and recorded, and it becomes LoginRequired after
                // navigation.
                login = true;
                e.Cancel = true;
            };

            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the engine's event. TrySetResult keeps only the first completion.
            var loaded = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            core.NavigationCompleted += (_, e) => loaded.TrySetResult(e);
            core.Navigate(url.AbsoluteUri);

            CoreWebView2NavigationCompletedEventArgs result;
            try
            {
                // WaitAsync throws TimeoutException after LoadTimeout and
                // OperationCanceledException on cancellation; only the timeout is mapped, so
                // cancellation propagates as is.
                result = await loaded.Task.WaitAsync(LoadTimeout, cancellationToken);
            }
            catch (TimeoutException)
            {
                throw WebCaptureException.For(WebCaptureFailure.Timeout);
            }

            // Checks run in order, so a refused main document reports Blocked even though the
            // navigation also failed.
            if (blocked)
            {
                throw WebCaptureException.For(WebCaptureFailure.Blocked);
            }
            // 401 asks for server credentials and 407 for proxy credentials; both mean a login
            // wall.
            if (login || result.HttpStatusCode is 401 or 407)
            {
                throw WebCaptureException.For(WebCaptureFailure.LoginRequired);
            }
            if (result.HttpStatusCode is 404)
            {
                throw WebCaptureException.For(WebCaptureFailure.NotFound);
            }
            if (!result.IsSuccess)
            {
                // An engine timeout keeps its meaning; every other failed navigation, such as a
                // name lookup error, becomes Network.
                throw WebCaptureException.For(result.WebErrorStatus is CoreWebView2WebErrorStatus.Timeout
                    ? WebCaptureFailure.Timeout
                    : WebCaptureFailure.Network);
            }

            await SettleAsync(core, cancellationToken);
            var raw = await core.ExecuteScriptAsync(ExtractScript);
            // ExecuteScriptAsync returns the script's result encoded as JSON, so it parses
            // straight into the object built by ExtractScript.
            using var page = JsonDocument.Parse(raw);
            var root = page.RootElement;
            // length is the whitespace-normalised body text length. Pages under 1500 characters
            // with a visible password field count as login walls. For example, a 900-character
            // page with a password box throws LoginRequired, while a 3000-character article with
            // one is captured.
            var length = root.GetProperty("length").GetInt32();
            // A 403, or a short page with a visible password field, is a login wall.
            if (result.HttpStatusCode is 403 || (root.GetProperty("password").GetBoolean() && length < 1500))
            {
                throw WebCaptureException.For(WebCaptureFailure.LoginRequired);
            }
            // A captcha marker on a page under 1500 characters means Challenge; longer pages with
            // a captcha widget are still captured.
            if (root.GetProperty("captcha").GetBoolean() && length < 1500)
            {
                throw WebCaptureException.For(WebCaptureFailure.Challenge);
            }

            // A missing kind falls back to "p", and blocks with empty text are dropped.
            var blocks = root.GetProperty("blocks").EnumerateArray()
                .Select(b => new WebBlock(b.GetProperty("kind").GetString() ?? "p", b.GetProperty("text").GetString() ?? ""))
                .Where(b => b.Text.Length > 0)
                .ToList();
            // Blocks totalling under 20 characters count as an empty page.
            if (blocks.Sum(b => b.Text.Length) < 20)
            {
                throw WebCaptureException.For(WebCaptureFailure.Empty);
            }
            // The final address comes from location.href and falls back to the requested one if it
            // cannot be parsed. The full guard runs on it because the navigation handlers apply
            // only the form check.
            var final = Uri.TryCreate(root.GetProperty("url").GetString(), UriKind.Absolute, out var reported) ? reported : url;
            if (!IsSelfTest(final) && !await _guard.IsAllowedAsync(final, cancellationToken))
            {
                throw WebCaptureException.For(WebCaptureFailure.Blocked);
            }

            // Width and height arrive already capped by the script at 1600 and 8000.
            var preview = await PreviewAsync(core, root.GetProperty("width").GetInt32(), root.GetProperty("height").GetInt32());
            return new WebCapture(url, final, root.GetProperty("title").GetString() ?? "", blocks, preview, DateTime.UtcNow);
        }
        finally
        {
            // Runs on every path, so no controller outlives its capture; the environment is kept.
            controller.Close();
        }
    }

    /// <summary>
    /// Polls the body text length every 500 ms until three samples in a row match the one before,
    /// or SettleTimeout passes. For example, samples 1200, 1500, 1500, 1500, 1500 move stable
    /// through 0, 0, 1, 2, 3 and exit after about 2.5 seconds. A -1 reading, while the document is
    /// still loading, resets the count. Cancellation surfaces from Task.Delay.
    /// </summary>
    private static async Task SettleAsync(CoreWebView2 core, CancellationToken cancellationToken)
    {
        var started = DateTime.UtcNow;
        var last = -1;
        var stable = 0;
        while (DateTime.UtcNow - started < SettleTimeout && stable < 3)
        {
            await Task.Delay(500, cancellationToken);
            var sample = int.TryParse(
                await core.ExecuteScriptAsync("document.readyState === 'complete' && document.body ? document.body.innerText.length : -1"),
                out var length) ? length : -1;
            // A negative sample never counts as stable, even when it repeats.
            stable = sample >= 0 && sample == last ? stable + 1 : 0;
            last = sample;
        }
    }

    /// <summary>
    /// Screenshots the page top through the DevTools protocol. The clip is at least 320 px wide and
    /// between 200 and MaxPreviewHeight tall, so a reported height of 120 becomes 200. The listed
    /// failures return null, so the capture still succeeds without a preview.
    /// </summary>
    private static async Task<byte[]?> PreviewAsync(CoreWebView2 core, int width, int height)
    {
        try
        {
            var options = new
            {
                format = "png",
                fromSurface = true,
                clip = new { x = 0, y = 0, width = Math.Max(320, width), height = Math.Clamp(height, 200, MaxPreviewHeight), scale = 1 },
            };
            var raw = await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", JsonSerializer.Serialize(options));
            using var result = JsonDocument.Parse(raw);
            // The protocol returns the PNG as base64 in the data property.
            return Convert.FromBase64String(result.RootElement.GetProperty("data").GetString()!);
        }
        catch (Exception ex) when (ex is COMException or JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }
}
