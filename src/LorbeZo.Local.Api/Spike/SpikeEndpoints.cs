using System.Diagnostics;
using System.Text.Json;
using LorbeZo.Local.Api.Endpoints;
using LorbeZo.Local.Api.Offers;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Export;
using LorbeZo.Local.Infrastructure.Ai;
using LorbeZo.Local.Infrastructure.Demo;

namespace LorbeZo.Local.Api.Spike;

/// <summary>Spike routes: the demo offer as HTML, the time of one AI section and of one PDF (the desktop self-test reads them).</summary>
internal static class SpikeEndpoints
{
    public static void MapSpikeEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/spike").WithTags("Spike");

        // Rendered from the demo data, without reading stored offers.
        group.MapGet("/offer/html", () => Results.Content(DemoData.RenderHtml(DemoData.Offer()), "text/html; charset=utf-8"))
            .WithName("spikeOfferHtml");

        // One "overview" section of the demo offer, timed, with the engine's peak memory.
        group.MapPost("/ai/section", async (IServiceProvider services, LocalAiEngine engine, CancellationToken ct) =>
        {
            AiOfferEndpoints.EnsureAvailable(services);
            var offer = DemoData.Offer();
            var block = offer.Blocks.First(b => b.Id == "overview");
            var title = AiOfferEndpoints.Title(block);
            // The stopwatch starts after the availability check and prompt preparation, so it
            // times generation.
            var stopwatch = Stopwatch.StartNew();
            var draft = await AiOfferEndpoints.RunAsync(services, () => services.GetRequiredService<AiOperations>()
                .GenerateSectionAsync(OfferAiFacts.ForSection(offer, block.Id), title, OfferAiFacts.Purpose(block.Id, title), ct));
            // The root is cloned because the JsonDocument is disposed when the handler returns.
            using var section = JsonDocument.Parse(draft.Raw.Content);
            // A missing time to first token reads as 0. Peak memory is in MiB by integer division:
            // 1,610,612,736 bytes gives 1536.
            return new SpikeAiResult(section.RootElement.Clone(),
                Math.Round(draft.Raw.TimeToFirstToken?.TotalSeconds ?? 0, 2), Math.Round(stopwatch.Elapsed.TotalSeconds, 2),
                draft.Raw.OutputTokens, engine.PeakWorkingSetBytes / (1024 * 1024));
        }).WithName("spikeAiSection");

        // The demo offer through the desktop's PDF exporter; the API alone has none.
        group.MapPost("/offer/pdf", async (IServiceProvider services, CancellationToken ct) =>
        {
            var exporter = services.GetService<IPdfExporter>();
            // Without a registered exporter this answers 501 instead of failing.
            if (exporter is null)
                return Results.Problem("Zapis PDF jest dostępny w aplikacji desktopowej.", statusCode: StatusCodes.Status501NotImplemented);
            // A fixed temp path, overwritten on every call.
            var path = Path.Combine(Path.GetTempPath(), "lorbezo-spike.pdf");
            var stopwatch = Stopwatch.StartNew();
            await exporter.ExportAsync(DemoData.RenderHtml(DemoData.Offer()), path, ct);
            return Results.Ok(new SpikePdfResult(path, new FileInfo(path).Length, Math.Round(stopwatch.Elapsed.TotalMilliseconds)));
        }).WithName("spikeOfferPdf");
    }
}
