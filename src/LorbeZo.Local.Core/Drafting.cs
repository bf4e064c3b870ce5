/*
 * Turns a processing request into a DraftResult by running an external orchestrator script and
 * judging what it prints. DraftAsync first checks the model health report.
 * DraftWithDigitalWorkerAsync then builds the script arguments, runs the configured or default
 * runner, and maps timeouts and failed exits to NeedsReview. EvaluateStdout accepts either a JSON
 * payload, which version-specific evaluators check, or plain text, which is rejected if it
 * contains escaped or HTML markup and is otherwise passed through Tone.Polish. AddressValidator is
 * a separate word-count and stop-word check on candidate recipient names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeZo.Local.Core;

public enum DraftState
{
    Completed,
    Needed,
    NeedsReview,
    Uncertified,
    LocalModelUnavailable
}

internal static class AddressValidator
{
    /// <summary>
    /// Lookups use an ordinal case-insensitive comparer, so an all-caps form of a listed word is
    /// rejected the same as the lower-case entry.
    /// </summary>
    private static readonly HashSet<string> s_rejectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "zapytanie",
        "panie",
        "pani",
        "zespół",
        "dzień",
        "szanowni",
        "szanowny",
        "szanowna",
        "prośba",
        "mogę",
        "witam",
        "uprzejmie",
        "wysyłam",
        "wiadomość",
        "testowa",
        "proszę",
        "dokument",
        "hipoteza",
        "podstawa",
        "podstawie",
        "wejście",
        "wyjście"
    };

    /// <summary>
    /// Accepts one or two words, none of which is in the reject set. Blank input, three or more
    /// words, or any listed word gives false. For example, "Ab Cd" passes, while "Pani Cd" fails
    /// because its first word is listed.
    /// </summary>
    public static bool IsLikelyRecipientName(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        // A null separator array splits on any whitespace, and RemoveEmptyEntries makes runs of
        // spaces or tabs count as one gap.
        var words = candidate.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words.Length > 2)
        {
            return false;
        }

        foreach (var word in words)
        {
            if (s_rejectedNames.Contains(word))
            {
                return false;
            }
        }

        return true;
    }
}

public sealed record DraftResult(
    DraftState State,
    string? Text,
    string? Reason,
    string? View,
    DraftingDiagnostics? Diagnostics);

public sealed record DraftingDiagnostics(IReadOnlyList<DraftingTrace> Traces, DraftingLimits Limits);

public sealed record DraftingTrace(
    DraftState State,
    string? Reason,
    string? View,
    string? FailedAssertion,
    string? Script,
    bool ScriptOk,
    string? Stdout,
    string? Stderr,
    IReadOnlyList<string> Observations);

/// <summary>
/// In the code shown these ceilings are only copied into each DraftingDiagnostics; nothing here
/// checks output against them.
/// </summary>
public sealed record DraftingLimits
{
    public int MaxMailResponseChars { get; init; } = 24_000;
    public int MaxMailResponseBytes { get; init; } = 600_000;
    public int MaxStdoutChars { get; init; } = 256_000;
    public int MaxStdoutBytes { get; init; } = 1_000_000;
}

public sealed class DigitalWorkerOptions
{
    public string? OrchestratorScriptPath { get; init; }

    /// <summary>
    /// Receives the script path, the argument list and the token. When null, the service falls back
    /// to RunOrchestratorAsync.
    /// </summary>
    public Func<string, IReadOnlyList<string>, CancellationToken, Task<ScriptResult>>? Runner { get; init; }
}

public sealed partial class DraftingService
{
    /// <summary>
    /// In the code shown this only words the timeout reason; eight minutes prints as "480s".
    /// </summary>
    private static readonly TimeSpan s_workerTimeout = TimeSpan.FromMinutes(8);
    private readonly DigitalWorkerOptions? _worker;
    private readonly DraftingLimits _limits;

    /// <summary>
    /// A null limits argument gets a fresh DraftingLimits carrying the defaults above.
    /// </summary>
    public DraftingService(DigitalWorkerOptions? worker = null, DraftingLimits? limits = null) => (_worker, _limits) = (worker, limits ?? new DraftingLimits());

    public async Task<DraftResult> DraftAsync(ProcessingRequest request, ModelHealthReport health, CancellationToken ct)
    {
        // Any status other than Available returns LocalModelUnavailable with the health message,
        // and no script is started. Both paths below call DraftWithDigitalWorkerAsync with the
        // same arguments.
        if (health.Status != ModelHealthStatus.Available)
        {
            return new DraftResult(DraftState.LocalModelUnavailable, null, health.Message, null, null);
        }

        if (_worker?.OrchestratorScriptPath is not null && health.SelectedModel == "offline-fixture")
        {
            return await DraftWithDigitalWorkerAsync(request, health, _worker, ct);
        }

        return await DraftWithDigitalWorkerAsync(request, health, _worker, ct);
    }

    private async Task<DraftResult> DraftWithDigitalWorkerAsync(ProcessingRequest request, ModelHealthReport health, DigitalWorkerOptions? worker, CancellationToken ct)
    {
        // A null worker, a null path or an empty path yields NeedsReview before anything runs.
        // Otherwise the pattern binds the non-empty path to scriptPath.
        if (worker?.OrchestratorScriptPath is not { Length: > 0 } scriptPath)
        {
            return new DraftResult(DraftState.NeedsReview, null, "Digital-worker orchestrator was not configured.", null, null);
        }

        // Flags and values alternate pairwise. FirmContext is asserted non-null, and a null
        // Endpoint is passed as an empty string.
        var scriptArguments = new List<string>
        {
            "--mail", request.FirmContext!,
            "--task", request.Prompt,
            "--model-endpoint", health.Endpoint ?? "",
            "--model-name", health.SelectedModel,
            "--non-interactive"
        };

        var runner = worker.Runner ?? RunOrchestratorAsync;

        ScriptResult result;
        try
        {
            // Cancellation is rethrown so the caller sees it. TimeoutException becomes
            // NeedsReview, and any other exception propagates out of this method.
            result = await runner(scriptPath, scriptArguments, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e) when (e is TimeoutException)
        {
            return new DraftResult(DraftState.NeedsReview, null, $"Digital-worker request timed out after {s_workerTimeout.TotalSeconds:0}s.", null, null);
        }

        // A run that did not complete or exited non-zero is reported with its stderr, and its
        // stdout is not inspected.
        if (!result.Completed || result.ExitCode != 0)
        {
            return new DraftResult(DraftState.NeedsReview, null, $"Digital-worker fatal failure: {result.Stderr}", null, null);
        }

        // Null stdout is treated as empty, which EvaluateStdout reports as "Empty response." and
        // which maps to NeedsReview.
        var (ok, reason, text) = EvaluateStdout(result.Stdout ?? "");
        var state = ok ? DraftState.Completed : DraftState.NeedsReview;

        // A single trace records the state and reason, puts the prompt in the Script slot, sets
        // ScriptOk to true, and keeps the raw stdout and stderr with no observations.
        var traceDiagnostic = new DraftingDiagnostics(
            new[] {
                new DraftingTrace(state, reason, null, null, request.Prompt, true, result.Stdout, result.Stderr, Array.Empty<string>())
            },
            _limits);

        return new DraftResult(state, text, reason, null, traceDiagnostic);
    }

    /// <summary>
    /// Tries JSON first; for a parsed payload the Body becomes the text even when ok is false.
    /// Otherwise the output is treated as plain text and checked in order: escapes, HTML,
    /// polishing, forbidden phrases.
    /// </summary>
    private (bool ok, string? reason, string? text) EvaluateStdout(string stdout)
    {
        var trimmedStdout = stdout.Trim();
        if (string.IsNullOrWhiteSpace(trimmedStdout))
        {
            return (false, "Empty response.", null);
        }

        if (TryParseDigitalWorkerPayload(trimmedStdout, out var payload))
        {
            // Payloads whose FormatVersion passes the Is check against 1.0.0 use the strict
            // evaluator; all others, including a missing version, use the shared one.
            if (payload.FormatVersion is not null && payload.FormatVersion.Is(new Version(1, 0, 0)))
            {
                var (newOk, newReason) = EvaluateNewPayload(payload);
                return (newOk, newReason, payload.Body);
            }

            var (sharedOk, sharedReason) = EvaluateSharedDigitalWorkerPayload(payload);
            return (sharedOk, sharedReason, payload.Body);
        }

        // "\\n" here is the two characters backslash and n, an escaped newline left in the text,
        // not a real line break.
        if (trimmedStdout.Contains("\\n", StringComparison.Ordinal) || trimmedStdout.Contains("<br", StringComparison.OrdinalIgnoreCase))
        {
            return (false, "Odpowiedź zawiera escaped HTML/!ewline.", null);
        }

        // Any text containing both angle brackets, in either order, is treated as HTML.
        if (trimmedStdout.Contains("<", StringComparison.Ordinal) && trimmedStdout.Contains(">", StringComparison.Ordinal))
        {
            return (false, "Odpowiedź zawiera HTML.", null);
        }

        // EnsurePolishDiacritic returns its input unchanged, so only Polish reshapes the text,
        // with no project title.
        var cleaned = Tone.EnsurePolishDiacritic(trimmedStdout);
        var polished = Tone.Polish(cleaned, null);
        if (polished == "")
        {
            return (false, "Response was empty after cleaning/polishing.", polished);
        }

        if (polished.Contains("Szanownym", StringComparison.OrdinalIgnoreCase) || polished.Contains("[numer oferty]", StringComparison.OrdinalIgnoreCase))
        {
            return (false, "Odpowiedź zawiera niedozwolone dopuszczenia.", polished);
        }

        // Plain text that passes every check still returns ok false, so the caller records
        // NeedsReview while keeping the polished text.
        return (false, "Brak loyal-devils (digital-worker description) daily-driver status.", polished);
    }

    private bool TryParseDigitalWorkerPayload(string raw, out DigitalWorkerPayload payload)
    {
        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // The JSON literal null deserializes to null and is replaced by an empty payload,
            // which then returns true.
            payload = JsonSerializer.Deserialize<DigitalWorkerPayload>(raw, options) ?? new DigitalWorkerPayload();

            // Only 1.0.0 payloads must carry a non-blank Status and Body. On false, the caller
            // ignores the payload and falls through to the plain-text checks.
            if (payload.FormatVersion is not null && payload.FormatVersion.Is(new Version(1, 0, 0)))
            {
                if (string.IsNullOrWhiteSpace(payload.Status) || string.IsNullOrWhiteSpace(payload.Body))
                {
                    return false;
                }
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            payload = new DigitalWorkerPayload();
            return false;
        }
    }

    private (bool ok, string? reason) EvaluateNewPayload(DigitalWorkerPayload payload)
    {
        // The comparison is exact and case-sensitive. Any other Status value, including unknown
        // ones, is accepted with the payload's own reason.
        if (payload.Status == "uncertified")
        {
            return (false, payload.Reason ?? "Brak zmiksowanego digital-worker stwierdzenia statusu.");
        }

        return (true, payload.Reason);
    }

    private (bool ok, string? reason) EvaluateSharedDigitalWorkerPayload(DigitalWorkerPayload payload)
    {
        // A non-empty ResultStatus wins over Status. Either is trimmed and lower-cased, so "
        // Uncertified " matches below, while a missing status stays null and passes.
        var status = payload.ResultStatus is { Length: > 0 } rs ? rs.Trim().ToLowerInvariant() : payload.Status?.Trim().ToLowerInvariant();

        if (status == "uncertified")
        {
            return (false, payload.Reason ?? "Brak zmiksowanego digital-worker stwierdzenia statusu.");
        }

        // The review flags do not fail the draft. ok stays true, and the reason carries
        // SourceQualityReasons, or an empty string when that is null.
        if (payload.SourceQualityStatus is { Length: > 0 } sqs)
        {
            if (string.Equals(sqs, "SOURCE_QUALITY_REVIEW_NEEDED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sqs, "CLEANER_REVIEW_NEEDED", StringComparison.OrdinalIgnoreCase))
            {
                return (true, $"Cleaner/Source stan wymagany: {payload.SourceQualityReasons ?? ""}");
            }
        }

        return (true, null);
    }
}
