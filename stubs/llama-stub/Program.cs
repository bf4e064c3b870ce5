// Stand-in for llama.cpp's `llama-server` (the local AI engine LocalAiEngine starts), which with its model weights
// cannot be had here. It answers the calls the engine makes, on the host and port it is given:
//   llama-server -m <model> --host 127.0.0.1 --port <n> [-c n] [-t n] [--parallel 1]
//   GET  /health               503 {"error":…"Loading model"} while the model file is read, then 200 {"status":"ok"}
//   POST /v1/chat/completions  an object filling the `response_format` JSON schema it is sent, usage counts, timings,
//                              finish_reason "length" (content cut) past max_tokens; one request at a time.
// The "model" writes no prose of its own: `text`/`lines` give back the ZAZNACZONY FRAGMENT block of the prompt,
// `markdown` one sentence naming the section the prompt asks for (else, like `text`, the prompt's last line),
// enums their first value, booleans true.
// Put in place as <ComponentsRoot>/engines/<id>/llama-server.exe: a script `exec dotnet <this>.dll "$@"` (see README).
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
string model = Arg("-m") ?? Arg("--model") ?? "";
if (!File.Exists(model))
{
    Console.Error.WriteLine($"error: failed to load model '{model}'");
    return 1;
}

WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://{Arg("--host") ?? "127.0.0.1"}:{Arg("--port") ?? "8080"}");
WebApplication app = builder.Build();

byte[]? weights = null;
SemaphoreSlim slot = new(1, 1);

app.MapGet("/health", () => Volatile.Read(ref weights) is null
    ? Results.Json(Error(503, "Loading model", "unavailable_error"), statusCode: 503)
    : Results.Json(new JsonObject { ["status"] = "ok" }));

app.MapPost("/v1/chat/completions", async (HttpRequest http) =>
{
    if (Volatile.Read(ref weights) is null) return Results.Json(Error(503, "Loading model", "unavailable_error"), statusCode: 503);
    JsonNode? body = await JsonNode.ParseAsync(http.Body);
    if (body?["messages"] is not JsonArray messages || messages.Count == 0)
        return Results.Json(Error(400, "'messages' is required", "invalid_request_error"), statusCode: 400);
    await slot.WaitAsync();
    try
    {
        Stopwatch clock = Stopwatch.StartNew();
        string prompt = string.Join('\n', messages.Select(m => (string?)m?["content"] ?? "")).ReplaceLineEndings("\n");
        double promptMs = clock.Elapsed.TotalMilliseconds;
        JsonNode? schema = body["response_format"]?["schema"];
        string content = schema is null ? Sentence(prompt) : (Fill(schema, null, prompt)?.ToJsonString() ?? "null");
        int maxTokens = (int?)body["max_tokens"] ?? -1;
        List<Match> tokens = [.. Tokens().Matches(content).Cast<Match>()];
        bool cut = maxTokens >= 0 && tokens.Count > maxTokens;
        if (cut) content = maxTokens == 0 ? "" : content[..(tokens[maxTokens - 1].Index + tokens[maxTokens - 1].Length)];
        int completion = cut ? maxTokens : tokens.Count, promptTokens = Tokens().Count(prompt);
        return Results.Json(new JsonObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = Path.GetFileName(model),
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                ["finish_reason"] = cut ? "length" : "stop"
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completion, ["total_tokens"] = promptTokens + completion },
            ["timings"] = new JsonObject { ["prompt_n"] = promptTokens, ["prompt_ms"] = promptMs, ["predicted_n"] = completion, ["predicted_ms"] = clock.Elapsed.TotalMilliseconds - promptMs }
        });
    }
    finally { slot.Release(); }
});

await app.StartAsync();
// "Loading the model": the file is read whole before /health turns 200.
Volatile.Write(ref weights, await File.ReadAllBytesAsync(model));
await app.WaitForShutdownAsync();
return 0;

static JsonObject Error(int code, string message, string type) =>
    new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["type"] = type } };

// A value for the schema: enum → first value, object → every property, array → minItems items, boolean → true,
// integer/number → minimum (or 1), a nullable object → null, string → by its property name.
static JsonNode? Fill(JsonNode schema, string? name, string prompt)
{
    if (schema["enum"] is JsonArray { Count: > 0 } values) return values[0]?.DeepClone();
    string[] types = schema["type"] switch
    {
        JsonArray list => [.. list.Select(t => (string?)t ?? "")],
        JsonValue one => [(string?)one ?? ""],
        _ => ["string"]
    };
    if (types.Contains("null") && types.Contains("object")) return null;
    switch (types.First(t => t != "null"))
    {
        case "object":
            JsonObject result = new();
            foreach (var (key, property) in schema["properties"] as JsonObject ?? new JsonObject())
                result[key] = property is null ? null : Fill(property, key, prompt);
            return result;
        case "array":
            int count = (int?)schema["minItems"] ?? 0;
            List<string> lines = [.. Fragment(prompt).Split('\n').Select(l => LineNumber().Replace(l, "")).Where(l => l.Length > 0)];
            if (name == "lines" && lines.Count >= count) return new JsonArray([.. lines.Take(Math.Max(count, 1)).Select(l => (JsonNode?)l)]);
            return new JsonArray([.. Enumerable.Range(0, count).Select(_ => schema["items"] is JsonNode items ? Fill(items, null, prompt) : null)]);
        case "boolean": return true;
        case "integer": return (int?)schema["minimum"] ?? 1;
        case "number": return (double?)schema["minimum"] ?? 1;
        default:
            return name switch
            {
                "text" => Fragment(prompt) is { Length: > 0 } fragment ? fragment : Sentence(prompt),
                "markdown" => Sentence(prompt),
                _ => ""
            };
    }
}

// The lines under "ZAZNACZONY FRAGMENT:" up to the next blank line, without the line-count note.
static string Fragment(string prompt)
{
    Match block = SelectedBlock().Match(prompt);
    return block.Success ? string.Join('\n', block.Groups[1].Value.Trim().Split('\n').Where(l => !l.StartsWith('('))).Trim() : "";
}

static string Sentence(string prompt)
{
    Match section = SectionTitle().Match(prompt);
    return section.Success
        ? $"Ta część oferty opisuje {section.Groups[1].Value} na podstawie przekazanych danych."
        : prompt.Trim().Split('\n')[^1];
}

internal partial class Program
{
    [GeneratedRegex(@"\w+|[^\w\s]")] private static partial Regex Tokens();
    [GeneratedRegex(@"ZAZNACZONY FRAGMENT:\n(.*?)(\n\s*\n|$)", RegexOptions.Singleline)] private static partial Regex SelectedBlock();
    [GeneratedRegex(@"^\[\d+\]\s*")] private static partial Regex LineNumber();
    [GeneratedRegex(@"sekcji oferty „([^”]+)”")] private static partial Regex SectionTitle();
}
