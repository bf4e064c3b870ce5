/*
 * Coordinates setup of the AI components. It loads the signed component manifest, verifies it and
 * caches it. It reports the state of each component together with any download errors it has
 * remembered, and it starts or pauses background downloads keyed by component id. Downloads run on
 * the thread pool through ComponentManager, and their failures go into a shared error map that
 * Status reads. It also resolves the installed default engine, model and OCR data paths, and runs
 * a short structured-output test against the local engine.
 */
using LorbeZo.Local.Core.Ai;
using System.Collections.Concurrent;

namespace LorbeZo.Local.Infrastructure.Ai;

// Pobieranie żyje w usłudze, by kilka okien nie pobierało tego samego
// komponentu równocześnie.
public sealed class AiSetupService(AiManifestSource source, ComponentManager components, LocalAiEngine engine)
{
    /// <summary>
    /// Holds one entry per component id: its cancellation source and its download task. A finished
    /// task stays here until StartDownload replaces it or Pause removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, (CancellationTokenSource Cancel, Task Task)> _downloads = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the last download error per id as a message and a code. The entry is cleared when a
    /// new download is requested.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Error, string Code)> _errors = new(StringComparer.Ordinal);
    private readonly Lock _downloadGate = new();
    /// <summary>
    /// Set only after a successful load, so a call that throws leaves it null and the next call
    /// tries again.
    /// </summary>
    private ComponentManifest? _manifest;

    public ComponentManifest Manifest()
    {
        if (_manifest is not null) return _manifest;
        // Both the manifest and its detached .sig file must exist. The signature text is checked
        // against the trusted PEM keys before anything is cached.
        if (!File.Exists(source.ManifestPath) || !File.Exists(source.ManifestPath + ".sig"))
            throw new ComponentException("Brak listy komponentów AI w instalacji aplikacji.", null, "error");
        _manifest = ManifestSignature.LoadVerified(
            File.ReadAllBytes(source.ManifestPath),
            File.ReadAllText(source.ManifestPath + ".sig"),
            source.TrustedPublicKeysPem);
        return _manifest;
    }

    public IReadOnlyList<ComponentStatus> Status()
        => Manifest().Components
            .Select(c =>
            {
                ComponentStatus status = components.Status(c);
                // A stored error is shown only while the component is not installed. Once a later
                // install succeeds, the old failure is hidden.
                return _errors.TryGetValue(c.Id, out var stored) && status.State != ComponentState.Installed
                    ? status with { Error = stored.Error, ErrorCode = stored.Code }
                    : status;
            })
            .ToList();

    public ComponentStatus StartDownload(string id)
    {
        ComponentEntry entry = Find(id);
        // Dropping the previous error first keeps Status from showing a stale failure while the
        // new attempt runs.
        _errors.TryRemove(id, out _);
        // The lock around AddOrUpdate keeps one running task per id. A second call during a
        // download returns the existing pair, while a finished task is replaced by a fresh start.
        lock (_downloadGate)
            _downloads.AddOrUpdate(id,
                _ => Start(entry),
                (_, running) => running.Task.IsCompleted ? Start(entry) : running);
        return components.Status(entry);
    }

    public ComponentStatus Pause(string id)
    {
        lock (_downloadGate)
            if (_downloads.TryRemove(id, out var running)) running.Cancel.Cancel();
        return components.Status(Find(id));
    }

    public Task<ComponentStatus> VerifyAsync(string id, CancellationToken cancellationToken)
        => components.VerifyAsync(Find(id), cancellationToken);

    // Null gdy brak kompletu domyślnych komponentów.
    public LlamaServerOptions? InstalledDefaults()
    {
        ComponentManifest manifest = Manifest();
        // The engine and the model must both be marked default and be installed, and the model
        // must also have Fits8Gb set. If either is missing, the result is null.
        ComponentEntry? engine = manifest.Components.FirstOrDefault(c => c is not null && c.Kind == ComponentKind.Engine && c.Default && components.Status(c).State == ComponentState.Installed);
        ComponentEntry? model = manifest.Components.FirstOrDefault(c => c is not null && c.Kind == ComponentKind.Model && c.Default && c.Fits8Gb && components.Status(c).State == ComponentState.Installed);
        return engine is null || model is null ? null
            : new LlamaServerOptions { ExecutablePath = Path.Combine(components.InstallPath(engine), "llama-server.exe"), ModelPath = components.InstallPath(model) };
    }

    // Katalog zainstalowanego domyślnego pakietu danych OCR lub null.
    public string? OcrDataFolder()
    {
        try
        {
            ComponentEntry? pack = Manifest().Components.FirstOrDefault(c => c is not null && c.Kind == ComponentKind.OcrData && c.Default && components.Status(c).State == ComponentState.Installed);
            // The pack's install path is a file, so its parent folder is returned. A
            // ComponentException, such as a missing manifest, yields null instead of propagating.
            return pack is null ? null : Path.GetDirectoryName(components.InstallPath(pack));
        }
        catch (ComponentException) { return null; }
    }

    public async Task<AiTestResult> TestAsync(CancellationToken cancellationToken)
    {
        // No call is made when the engine is unavailable, so elapsed time is reported as 0.
        if (!engine.IsAvailable) return new AiTestResult(false, "Lokalne AI nie jest zainstalowane.", 0, null);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Sends a fixed prompt with a JSON schema that requires a single text field, plus
            // fixed remaining arguments. The reply must parse as that object, or the test fails.
            ModelResult completion = await engine.CompleteJsonAsync(new ModelRequest(
                "Odpowiadasz krótko po polsku.",
                "Napisz jedno zdanie zachęcające klienta do kontaktu w sprawie oferty remontowej.",
                """{"type":"object","properties":{"text":{"type":"string"}},"required":["text"],"additionalProperties":false}""",
                80,
                0.2,
                42), cancellationToken);
            using var json = System.Text.Json.JsonDocument.Parse(completion.Content);
            // Seconds are rounded to one decimal, so 2.46 s is reported as 2.5.
            return new AiTestResult(true, "Lokalne AI działa.", Math.Round(stopwatch.Elapsed.TotalSeconds, 1), json.RootElement.GetProperty("text").GetString());
        }
        catch (Exception exception) when (exception is ModelEngineException or ModelBusyException or HttpRequestException or InvalidOperationException or TimeoutException
            or System.Text.Json.JsonException or KeyNotFoundException)
        {
            return new AiTestResult(false, exception.Message, Math.Round(stopwatch.Elapsed.TotalSeconds, 1), null);
        }
    }

    /// <summary>
    /// Throws for an unknown id. StartDownload calls this first, so an unknown id throws before any
    /// stored error is cleared.
    /// </summary>
    private ComponentEntry Find(string id)
        => Manifest().Components.FirstOrDefault(c => c.Id == id)
            ?? throw new ComponentException("Nie ma komponentu " + id + " na liście.", null, "error");

    private (CancellationTokenSource Cancel, Task Task) Start(ComponentEntry entry)
    {
        var cancel = new CancellationTokenSource();
        // Passing CancellationToken.None means the task body always starts, and the cancel token
        // reaches only DownloadAsync. Cancellation ends quietly, without an error entry.
        Task task = Task.Run(async () =>
        {
            // Błędy pobierania są zapamiętywane, by Status() mógł je pokazać.
            try { await components.DownloadAsync(entry, cancellationToken: cancel.Token); }
            catch (OperationCanceledException) { }
            catch (ComponentException exception) { _errors[entry.Id] = (exception.Message, exception.Code); }
            catch (IOException exception) { _errors[entry.Id] = ("Błąd zapisu pliku: " + exception.Message, "error"); }
        }, CancellationToken.None);
        return (cancel, task);
    }
}

public sealed record AiManifestSource(string ManifestPath, IReadOnlyList<string> TrustedPublicKeysPem)
{
    // Klucze publiczne osadzone w zasobach, którymi weryfikowana jest lista komponentów.
    public static IReadOnlyList<string> EmbeddedKeys()
    {
        // Reads, as text, every embedded resource whose name starts with the prefix, giving one
        // key per resource. The list is empty when no resource matches.
        var assembly = typeof(AiManifestSource).Assembly;
        return assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("LorbeZo.TrustedKeys.", StringComparison.Ordinal))
            .Select(n => { using var reader = new StreamReader(assembly.GetManifestResourceStream(n)!); return reader.ReadToEnd(); })
            .ToList();
    }
}

public sealed record AiTestResult(bool Ok, string Message, double Seconds, string? Sample);
