/*
 * Maps the /api/license routes that read, activate, release and renew this instance's license.
 * Each route calls LicenseService and turns the returned LicenseStatus into a LicenseStatusDto
 * through ToDto. Activate and release catch LicenseServerException and return a problem response
 * with the exception's Code in a "code" extension. The three POST routes are marked
 * AllowWhenReadOnly.
 */
using LorbeZo.Contracts.App;
using LorbeZo.Local.Api.Licensing;
using LorbeZo.Local.Infrastructure.Licensing;

namespace LorbeZo.Local.Api.Endpoints;

/// <summary>
/// Field-for-field copy of LicenseStatus, filled positionally by ToDto, so any field added here
/// must be added there in the same order.
/// </summary>
public sealed record LicenseStatusDto(LicenseState State, bool CanEdit, string? Email,
    DateTimeOffset? LicenseValidUntil, DateTimeOffset? OfflineValidUntil, DateTimeOffset? LastSuccessAt,
    string Message, IReadOnlyList<string> Features, string KeySuffix, string Kind, string DeviceName);

public sealed record ActivateLicenseRequest(string Email, string LicenseKey);

// Endpointy licencji samej aplikacji (ta instancja Firmy). Odczyt i wyjście z ekranu
// blokady działają: przez LicenseGuardMiddleware nadal odpowiadają POMIMO stanu blokady.
// Błędy z LicenseServerException dostają ten sam kształt problem+json `{status, title,
// detail, code}` co reszta API.
internal static class LicenseEndpoints
{
    public static void MapLicenseEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/license").WithTags("License");

        // Status() is called without awaiting, so this route returns the current state and does
        // not wait on the license server.
        group.MapGet("", (LicenseService license) => ToDto(license.Status()))
            .WithName("getLicense");

        group.MapPost("/activate", async (ActivateLicenseRequest request, LicenseService license, CancellationToken ct) =>
            {
                // A blank or whitespace-only email or key returns a 400 validation problem before
                // the service is called. The message sits under "licenseKey" even when only the
                // email is missing.
                if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.LicenseKey))
                {
                    return Results.ValidationProblem(new Dictionary<string, string[]>
                    {
                        ["licenseKey"] = ["Podaj e-mail i klucz licencyjny z wiadomości z zamówienia."],
                    });
                }
                try
                {
                    var status = await license.ActivateAsync(request.Email, request.LicenseKey, ct);
                    return Results.Ok(ToDto(status));
                }
                catch (LorbeZo.Local.Infrastructure.Licensing.LicenseServerException ex)
                {
                    // ReachedServer picks the status: true gives 400, false gives 503.
                    return Results.Problem(
                        statusCode: ex.ReachedServer ? StatusCodes.Status400BadRequest : StatusCodes.Status503ServiceUnavailable,
                        detail: ex.Message, extensions: new Dictionary<string, object?> { ["code"] = ex.Code });
                }
            })
            .WithName("activateLicense").AllowWhenReadOnly()
            .Produces<LicenseStatusDto>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesProblem(StatusCodes.Status503ServiceUnavailable);

        group.MapPost("/release", async (LicenseService license, CancellationToken ct) =>
            {
                try { return Results.Ok(ToDto(await license.ReleaseAsync(ct))); }
                catch (LorbeZo.Local.Infrastructure.Licensing.LicenseServerException ex)
                {
                    // Release always answers 503 on a server exception, whatever ReachedServer
                    // says.
                    return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable,
                        detail: ex.Message, extensions: new Dictionary<string, object?> { ["code"] = ex.Code });
                }
            })
            .WithName("releaseLicense").AllowWhenReadOnly()
            .Produces<LicenseStatusDto>()
            .ProducesProblem(StatusCodes.Status503ServiceUnavailable);

        // Renew catches no exception, so a failure in RenewAsync goes to the rest of the pipeline
        // instead of this problem shape.
        group.MapPost("/renew", async (LicenseService license, CancellationToken ct) =>
            ToDto(await license.RenewAsync(ct)))
            .WithName("renewLicense").AllowWhenReadOnly();
    }

    /// <summary>
    /// Arguments are positional: swapping two of the DateTimeOffset? values or two of the strings
    /// would still compile but send wrong data.
    /// </summary>
    public static LicenseStatusDto ToDto(LicenseStatus s) =>
        new(s.State, s.CanEdit, s.Email, s.LicenseValidUntil, s.OfflineValidUntil, s.LastSuccessAt,
            s.Message, s.Features, s.KeySuffix, s.Kind, s.DeviceName);
}
