/*
 * Exposes one GET endpoint that assembles a status snapshot for the client. It reads the current
 * brand settings from the brand store, checks the AI engine's availability and busy flags, and
 * takes the state from the license service. It returns these together with the app version.
 */
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Contracts.App;
using LorbeZo.Local.Infrastructure.Ai;
using LorbeZo.Local.Infrastructure.Licensing;

namespace LorbeZo.Local.Api.Endpoints;

internal static class AppEndpoints
{
    public static void MapAppEndpoints(this WebApplication app)
    {
        app.MapGet("/api/app/status", async (LocalAiEngine engine, IBrandStore brand,
                LicenseService license, CancellationToken ct) =>
            {
                var b = await brand.GetCurrentAsync(ct);
                // The company name is null when the brand has no company. The switch tests
                // availability first, so an engine that is both unavailable and busy reports
                // Unavailable rather than Busy.
                return new AppStatusResponse(
                    AppInfo.Version,
                    b.HasCompany ? b.Company.Name : null,
                    b.Seller.Name,
                    b.Seller.Role,
                    engine switch
                    {
                        { IsAvailable: false } => AiState.Unavailable,
                        { IsBusy: true } => AiState.Busy,
                        _ => AiState.Ready
                    },
                    license.Status().State);
            })
            .WithName("getAppStatus");
    }
}
