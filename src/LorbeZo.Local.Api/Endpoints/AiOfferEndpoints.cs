/*
 * Serves the AI helpers of the offer editor under one offer route: rewriting a selected fragment,
 * streaming drafts for whole sections, and proposing catalog products. Each handler checks model
 * availability, loads the stored offer, validates the request, calls AiOperations and then screens
 * the model output before returning it. Nothing is saved; the client gets proposals with checks
 * and violations attached. RunAsync and MessageOf turn model failures into Polish user messages.
 * ContainsWords stops a rewrite when the selection no longer matches the stored section text.
 */
using System.Text.RegularExpressions;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Offers;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Units;
using LorbeZo.Local.Infrastructure.Ai;

namespace LorbeZo.Local.Api.Endpoints;

/// <summary>Propozycje AI w edytorze oferty. Wszystko zapisuje dopiero zaakceptowanie.</summary>
internal static partial class AiOfferEndpoints
{
    /// <summary>
    /// The selection and instruction limits reject the request, but MaxContext only truncates the
    /// context.
    /// </summary>
    public const int MaxSelection = 3_000;
    public const int MaxContext = 6_000;
    public const int MaxInstruction = 400;
    /// <summary>
    /// Passed as the limit argument to SearchAnyWordAsync, so it bounds how many catalog hits the
    /// model sees.
    /// </summary>
    public const int ProductCandidates = 10;

    public static void MapAiOfferEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/offers/{offerId}/ai").WithTags("AI");

        group.MapPost("/rewrite", async (
            string offerId, AiRewriteRequest request,
            OfferService offers, IServiceProvider services, CancellationToken ct) =>
        {
            // Runs before the offer is loaded, so a missing model is reported even for an unknown
            // offer.
            EnsureAvailable(services);
            var stored = await offers.GetAsync(offerId, ct);
            var offer = stored.Document;
            // A block id that is not in the offer gives a not-found error, not a validation error.
            var block = offer.Blocks.FirstOrDefault(b => b.Id == request.BlockId)
                        ?? throw new EntityNotFoundException("Nie znaleziono sekcji.");
            // Null inputs become empty strings, so validation reports them instead of failing on
            // null.
            var original = (request.SelectedText ?? "").Trim();
            var instruction = (request.Instruction ?? "").Trim();
            // All failed rules are collected and thrown together, so the client sees every field
            // error in one response.
            new ValidationErrors()
                .AddIf(block.IsPricingTable, "blockId", "Tabelę wyceny zmieniasz w formularzu pozycji — AI jej nie redaguje.")
                .AddIf(original.Length == 0, "selectedText", "Zaznacz fragment tekstu.")
                .AddIf(original.Length > MaxSelection, "selectedText", $"Zaznacz krótszy fragment (do {MaxSelection} znaków).")
                .AddIf(instruction.Length == 0, "instruction", "Opisz, co zmienić.")
                .AddIf(instruction.Length > MaxInstruction, "instruction", $"Polecenie może mieć do {MaxInstruction} znaków.")
                .ThrowIfAny();
            // Fragment biegnie od zaznaczenia w edytorze; jeśli sekcja zmieniła się od tamtej chwili, zastąpienie po
            // tekście byłoby cicho błędne. Wtedy nie udajemy, że rozumiemy, co chce zmienić.
            if (!ContainsWords(block.Markdown, original))
                throw new ConcurrencyConflictException("Zaznaczony fragment różni się od zapisanej treści sekcji. Poczekaj na zapis i zaznacz go ponownie.");
            // Context over the limit is cut to its first 6000 characters; null context stays null.
            var context = request.Context?.Length > MaxContext ? request.Context[..MaxContext] : request.Context;

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // RunAsync lets ModelBusyException and cancellation pass unchanged and wraps every
            // other failure.
            var draft = await RunAsync(services, () => services.GetRequiredService<AiOperations>()
                .RewriteSelectionAsync(original, instruction, context, OfferAiFacts.ForRewrite(offer, block.Id), ct));
            var originalNumbers = FactGuard.Numbers(original).ToHashSet(StringComparer.Ordinal);
            // Adds an InventedNumber violation for each distinct number in the draft that is
            // neither in the original nor already reported by the model step. For example, if
            // FactGuard.Numbers finds 3 in the original and 3 and 5 in the draft, only 5 is
            // reported, and only once.
            var violations = draft.Violations
                .Concat(FactGuard.Numbers(draft.Text)
                    .Where(n => !originalNumbers.Contains(n) && !draft.Violations.Any(v => v.Text == n))
                    .Distinct(StringComparer.Ordinal)
                    .Select(n => new Violation(ViolationKind.InventedNumber, n, $"Zmiana dopisała liczbę „{n}” spoza zaznaczonego fragmentu.")))
                .ToList();
            // The first check is always true. The others come from violation kinds and from
            // draft.Problems.
            var checks = new List<AiCheckDto>
            {
                new(true, "Zmiana tylko w zaznaczonym fragmencie"),
                new(!violations.Any(v => v.Kind is ViolationKind.InventedNumber or ViolationKind.DisallowedQuantity), "Liczby, ilości i jednostki bez zmian"),
                new(!violations.Any(v => v.Kind == ViolationKind.InventedPrice), "Bez kwot w tekście"),
                new(!violations.Any(v => v.Kind == ViolationKind.InventedCommitment), "Bez nowych zobowiązań (gwarancje, rabaty, normy)"),
                new(draft.Problems.Count == 0, "Tekst po polsku, bez powitań i podpisów"),
            };
            // The overall flag is true only when every check passed. Word counts use the same
            // tokenizer as ContainsWords.
            return new AiRewriteProposalDto(original, draft.Text,
                WordDiff.Compute(original, draft.Text).Select(d => new DiffSegmentDto(d.Op, d.Text)).ToList(),
                checks, [.. violations.Select(ToDto)], draft.Problems, checks.All(c => c.Ok), Words(original), Words(draft.Text), Seconds(stopwatch));
        }).WithName("rewriteSelection");

        group.MapPost("/sections", async (
            string offerId, AiSectionsRequest request,
            OfferService offers, IServiceProvider services, HttpResponse response,
            Microsoft.Extensions.Options.IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions> json,
            ILogger<AiOperations> log, CancellationToken ct) =>
        {
            EnsureAvailable(services);
            var offer = (await offers.GetAsync(offerId, ct)).Document;
            // With explicit ids, unknown ids and pricing tables are dropped without error. With no
            // ids, every non-pricing block that IsEmptySection treats as empty is chosen. In both
            // cases the order follows offer.Blocks, not the request.
            var targets = request.BlockIds is { Count: > 0 } ids
                ? offer.Blocks.Where(b => ids.Contains(b.Id) && !b.IsPricingTable).ToList()
                : offer.Blocks.Where(b => !b.IsPricingTable && IsEmptySection(b.Markdown)).ToList();
            var operations = services.GetRequiredService<AiOperations>();
            // These headers have to be set before the first write, because the response starts on
            // that write.
            response.ContentType = "text/event-stream";
            response.Headers.CacheControl = "no-cache";

            // Writes one server-sent event: an event line, a data line with JSON from the app's
            // serializer options, and a blank line. Flushing after each event sends it at once
            // rather than when the stream ends.
            async Task SendAsync(string type, object payload)
            {
                await response.WriteAsync($"event: {type}\ndata: {System.Text.Json.JsonSerializer.Serialize(payload, json.Value.SerializerOptions)}\n\n", ct);
                await response.Body.FlushAsync(ct);
            }

            // Tells the client every target section up front, so it can show placeholders before
            // any drafts arrive.
            await SendAsync("start", new { sections = targets.Select(b => new { id = b.Id, title = Title(b) }) });
            // Counts only sections that produced a proposal. Failed sections are not counted.
            var done = 0;
            foreach (var block in targets)
            {
                await SendAsync("section-start", new { blockId = block.Id });
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // Wstęp może zaczynać się od zwrotu do klienta, dlatego tylko dla niego powitanie zostaje.
                    var title = Title(block);
                    // The greeting is kept only for the intro block. IsShort decides the requested
                    // length for each block id.
                    var draft = await operations.GenerateSectionAsync(OfferAiFacts.ForSection(offer, block.Id),
                        title, OfferAiFacts.Purpose(block.Id, title), ct, keepGreeting: block.Id == "intro", @short: OfferAiFacts.IsShort(block.Id));
                    // Szablon nosi nagłówki ustawione do wstawienia; propozycja je dostaje, zapis podstawi tekst.
                    var heading = HeadingLine(block.Markdown);
                    // The heading line of the template is put back in front of the generated text.
                    // Without a heading, the draft is sent as it is.
                    await SendAsync("section", new AiSectionProposalDto(block.Id, title, heading is null ? draft.Markdown : heading + "\n\n" + draft.Markdown,
                        draft.MissingInformation, [.. draft.Violations.Select(ToDto)], draft.Problems,
                        draft.Violations.Count == 0 && draft.Problems.Count == 0, Seconds(stopwatch)));
                    done++;
                }
                catch (ModelBusyException busy) { await SendAsync("section-error", new { blockId = block.Id, error = busy.Message }); break; }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any other failure is logged and reported for that section, and the loop goes
                    // on to the next one. The ModelBusyException handler above also reports an
                    // error but stops all remaining sections. Cancellation is not caught, so the
                    // stream ends without a done event.
                    log.LogWarning(ex, "Section {BlockId} generation failed", block.Id);
                    await SendAsync("section-error", new { blockId = block.Id, error = MessageOf(ex) });
                }
            }
            // Sent even when some sections failed or the loop stopped early. success carries the
            // number of finished sections.
            await SendAsync("done", new { success = done });
        }).Produces<AiSectionProposalDto>(StatusCodes.Status200OK, "text/event-stream")
          .WithName("generateSections");

        // Wynik nazywa wyłącznie pozycje z własnego katalogu; reszta odpada twardo, nie jest „poprawiana na miejscu”.
        group.MapPost("/products", async (
            string offerId, LorbeZo.Local.Core.Offers.OfferService offers, ICatalogRepository catalog,
            IServiceProvider services, CancellationToken ct) =>
        {
            EnsureAvailable(services);
            var offer = (await offers.GetAsync(offerId, ct)).Document;
            // A missing brief gives a validation error before the catalog is searched.
            if (OfferAiFacts.BriefText(offer.Metadata) is null)
                new ValidationErrors().Add("brief", "Uzupełnij potrzeby klienta w kreatorze — AI dobiera pozycje na ich podstawie.").ThrowIfAny();
            var brief = OfferAiFacts.From(offer).Brief;
            // Dopasowanie po słowach, nie po całym zdaniu: wyszukiwarka wymagałaby wszystkich słów naraz,
            // a odstająca pozycja wyzerowałaby listę kandydatów.
            var hits = await catalog.SearchAnyWordAsync(brief, ProductCandidates, ct);
            // With no hits the model is never called, and the response carries a message, both
            // flags false, and zero counts and time.
            if (hits.Count == 0)
                return new AiProductsDto([], ["W katalogu nie ma pozycji pasujących do opisu potrzeb — dodaj je ręcznie lub z katalogu."], false, false, 0, 0);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var proposals = await RunAsync(services, () => services.GetRequiredService<AiOperations>()
                .ProposeProductsAsync(brief, [.. hits.Select(h => OfferAiFacts.Candidate(h.Product))], ct));
            // Proposals are kept only if they name a product id from these hits; any other id the
            // model returns is dropped.
            var products = hits.ToDictionary(h => h.Product.Id, h => h.Product);
            // Offer items without a ProductId are skipped by OfType, so only catalog-linked items
            // mark a proposal as already in the offer.
            var inOffer = offer.Metadata.Items.Select(i => i.ProductId).OfType<string>().ToHashSet(StringComparer.Ordinal);
            // A blank reason is sent as null. The unit is shown through UnitCatalog.Symbol.
            return new AiProductsDto(
                [.. proposals.Products.Where(p => products.ContainsKey(p.ProductId)).Select(p => new AiProductProposalDto(
                    p.ProductId, products[p.ProductId].Name, UnitCatalog.Symbol(products[p.ProductId].Unit),
                    string.IsNullOrWhiteSpace(p.Reason) ? null : p.Reason, inOffer.Contains(p.ProductId)))],
                proposals.Questions, proposals.BuysMaterials, proposals.OrdersWork, hits.Count, Seconds(stopwatch));
        }).WithName("proposeProducts");
    }

    /// <summary>Refuses before any prompt is built when the local model was never installed.</summary>
    internal static void EnsureAvailable(IServiceProvider services)
    {
        // Only a LocalAiEngine reporting IsAvailable false is refused; any other client
        // implementation passes this check.
        if (services.GetRequiredService<Core.Ai.ILocalModelClient>() is LocalAiEngine { IsAvailable: false })
            throw new AiUnavailableException();
    }

    /// <summary>
    /// Runs one model call and turns its failure into AiFailedException, keeping the original
    /// exception as the inner one.
    /// </summary>
    internal static async Task<T> RunAsync<T>(IServiceProvider services, Func<Task<T>> operation)
    {
        try { return await operation(); }
        // Zajęty model to nie błędna odpowiedź, więc nie zamieniamy go w AiFailedException.
        catch (Exception ex) when (ex is not OperationCanceledException and not ModelBusyException)
        {
            // The full exception is logged. The client only sees the short message from MessageOf.
            services.GetRequiredService<ILogger<AiOperations>>().LogWarning(ex, "AI operation failed");
            throw new AiFailedException(MessageOf(ex), ex);
        }
    }

    /// <summary>Komunikat błędu po polsku dla użytkownika.</summary>
    internal static string MessageOf(Exception ex) => ex switch
    {
        ModelOutputTooLongException => "Model nie zmieścił odpowiedzi w limicie. Spróbuj ponownie lub zaznacz krótszy fragment.",
        ModelEngineException engine => engine.Message,
        FileNotFoundException => "Brakuje plików lokalnego AI. Sprawdź instalację w Ustawieniach.",
        TimeoutException => "Silnik AI nie uruchomił się na czas. Zamknij inne programy i spróbuj ponownie.",
        HttpRequestException => "Silnik AI nie odpowiedział. Spróbuj ponownie.",
        _ => "Lokalne AI zwróciło niepoprawną odpowiedź. Spróbuj ponownie.",
    };

    /// <summary>Słowa zaznaczenia muszą wystąpić kolejno w treści sekcji (linki liczone po ich tekście).</summary>
    internal static bool ContainsWords(string markdown, string selection)
    {
        // Links are replaced by their visible text, and both sides are split into letter and digit
        // runs. The selection's words must then appear next to each other, in order and with exact
        // case. For example, "Zobacz [cennik](adres) teraz" gives Zobacz, cennik, teraz, so the
        // selection "cennik teraz" matches.
        var haystack = WordsOf(LinkTarget().Replace(markdown, "$1"));
        var needle = WordsOf(selection);
        // A selection made only of punctuation has no words and counts as not found, which is
        // reported as a conflict.
        if (needle.Length == 0) return false;
        // Tries every start position in the section. Punctuation and spacing between words are
        // ignored.
        for (var start = 0; start + needle.Length <= haystack.Length; start++)
            if (haystack.AsSpan(start, needle.Length).SequenceEqual(needle)) return true;
        return false;
    }

    /// <summary>
    /// Returns only letter and digit runs, so "12,5" gives "12" and "5".
    /// </summary>
    private static string[] WordsOf(string text) => Word().Matches(text).Select(m => m.Value).ToArray();

    /// <summary>Sekcja jest pusta, gdy ma same nagłówki lub puste linie.</summary>
    private static bool IsEmptySection(string markdown) =>
        markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').All(l => l.Trim().Length == 0 || l.TrimStart().StartsWith('#'));

    /// <summary>Pierwsza niepusta linia sekcji, jeśli sekcja ma tytuł.</summary>
    private static string? HeadingLine(string markdown) =>
        OfferBlockText.Title(markdown) is not null
            ? markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').First(l => l.Trim().Length > 0).Trim()
            : null;

    /// <summary>
    /// A titled block uses its own title. An untitled intro becomes "Wstęp", and any other untitled
    /// block gets "Sekcja oferty".
    /// </summary>
    internal static string Title(OfferBlock block)
    {
        var title = OfferBlockText.Title(block.Markdown);
        if (title is null && block.Id != "intro") return "Sekcja oferty";
        return title ?? "Wstęp";
    }

    private static AiViolationDto ToDto(Violation v) => new(v.Kind, v.Text, v.Message);

    private static int Words(string text) => WordsOf(text).Length;

    /// <summary>
    /// Rounds to one decimal, so 12.345 seconds is reported as 12.3.
    /// </summary>
    private static double Seconds(System.Diagnostics.Stopwatch stopwatch) => Math.Round(stopwatch.Elapsed.TotalSeconds, 1);

    /// <summary>
    /// Uses Unicode categories, so Polish letters with diacritics stay inside one word.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}]+")] private static partial Regex Word();

    /// <summary>Linki w treści sekcji wchodzą razem z adresem; zaznaczony podgląd pokazuje ich tekst — najpierw go zdejmujemy, by oba się zgodziły.</summary>
    [GeneratedRegex(@"!?\[([^\]]*)\]\([^)]*\)")] private static partial Regex LinkTarget();
}

/// <summary>Local model has not been installed; distinct type maps to a specific response.</summary>
public sealed class AiUnavailableException() : Exception("Lokalne AI nie jest zainstalowane. Zainstaluj je w Ustawieniach.");

/// <summary>The model could not finish — distinct type maps to a specific response.</summary>
public sealed class AiFailedException(string message, Exception inner) : Exception(message, inner);
