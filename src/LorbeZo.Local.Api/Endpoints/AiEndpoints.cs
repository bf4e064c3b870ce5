/*
 * Exposes local AI component setup over HTTP under /api/ai. Each route takes AiSetupService from
 * dependency injection, hands it the component id from the path, and turns the ComponentStatus it
 * returns into a flat AiComponentDto for the UI. The listing route maps every status the same way.
 * Download answers 202 Accepted, while the test route returns whatever TestAsync yields.
 */
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Infrastructure.Ai;

namespace LorbeZo.Local.Api.Endpoints;

/// <summary>One component's state for the UI.</summary>
public sealed record AiComponentDto(
    string Id,
    ComponentKind Kind,
    string Version,
    long Size,
    string License,
    bool Default,
    bool Fits8Gb,
    ComponentState State,
    long DownloadedBytes,
    string? Error,
    string? ErrorCode);

/// <summary>
/// First-run local-AI engine lifecycle: inventory, explicit download,
/// pausing, verification, and back-end probing.
/// </summary>
internal static class AiEndpoints
{
    public static void MapAiEndpoints(this WebApplication app)
    {
        var g = app.MapGroup("/api/ai").WithTags("AI");

        g.MapGet("/components", (AiSetupService setup) =>
                setup.Status().Select(ToDto).ToList())
            .WithName("listAiComponents");

        g.MapPost("/components/{componentId}/download", (string componentId, AiSetupService setup) =>
            {
                // The 202 body holds whatever state StartDownload hands back when it returns, not
                // a finished download.
                return Results.Accepted(value: ToDto(setup.StartDownload(componentId)));
            })
            .WithName("downloadAiComponent")
            .Produces<AiComponentDto>(StatusCodes.Status202Accepted);

        g.MapPost("/components/{componentId}/pause", (string componentId, AiSetupService setup) =>
                ToDto(setup.Pause(componentId)))
            .WithName("pauseAiComponent");

        g.MapPost("/components/{componentId}/verify", async (string componentId, AiSetupService setup,
                CancellationToken ct) =>
            {
                return ToDto(await setup.VerifyAsync(componentId, ct));
            })
            .WithName("verifyAiComponent");

        // The task is returned without awaiting; minimal APIs await it and serialize its result.
        g.MapPost("/test", (AiSetupService setup, CancellationToken ct) => setup.TestAsync(ct))
            .WithName("testLocalAi");
    }

    /// <summary>
    /// The arguments are positional, so their order must match AiComponentDto's parameter order.
    /// </summary>
    private static AiComponentDto ToDto(ComponentStatus s) => new(
        s.Entry.Id, s.Entry.Kind, s.Entry.Version, s.Entry.Size, s.Entry.License,
        s.Entry.Default, s.Entry.Fits8Gb, s.State, s.DownloadedBytes, s.Error, s.ErrorCode);
}
