// Stand-in for the LorbeZo licence server (LicenseClient.2.cs: api/v1/activations, /renew, /release,
// api/v1/pairings/*). The real server cannot be had here, so this one refuses every call the way the
// client expects a refusal: 403 application/problem+json with a `title` and a `code` ("license_refused";
// "activation_released" for a release). It never issues an activation or an entitlement.
// Run: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5099
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace LorbeZo.Stubs.LicenseServer;

public static class LicenseServerStandIn
{
    /// <summary>The server on 127.0.0.1 (<paramref name="port"/> 0 = an ephemeral one).</summary>
    public static WebApplication Build(string[] args, int port = 0)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

        WebApplication app = builder.Build();
        app.Run(context =>
        {
            bool release = context.Request.Path.Value?.EndsWith("/release", StringComparison.OrdinalIgnoreCase) == true;
            return Results.Problem(
                statusCode: StatusCodes.Status403Forbidden,
                title: release ? "Aktywacja została już zwolniona." : "Serwer licencji odmówił: ta licencja nie jest aktywna.",
                extensions: new Dictionary<string, object?> { ["code"] = release ? "activation_released" : "license_refused" })
                .ExecuteAsync(context);
        });
        return app;
    }
}
