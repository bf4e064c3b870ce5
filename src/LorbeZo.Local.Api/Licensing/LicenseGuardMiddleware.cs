using Microsoft.AspNetCore.Http;
using LorbeZo.Local.Infrastructure.Licensing;

namespace LorbeZo.Local.Api.Licensing;

/// <summary>
/// The write guard: while the licence does not allow editing (Enforced mode: broken or expired), every
/// /api call other than GET/HEAD/OPTIONS is refused unless its endpoint is marked AllowWhenReadOnly.
/// Reading, exporting and leaving the lock screen keep working. Runs after routing, so the endpoint is known.
/// </summary>
internal sealed class LicenseGuardMiddleware(RequestDelegate next, LicenseService license)
{
    public Task InvokeAsync(HttpContext context)
    {
        var request = context.Request;
        if (!request.Path.StartsWithSegments("/api")
            || HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method) || HttpMethods.IsOptions(request.Method)
            || context.GetEndpoint()?.Metadata.GetMetadata<AllowWhenReadOnlyMetadata>() is not null)
            return next(context);

        var status = license.Status();
        if (status.CanEdit) return next(context);

        return Results.Problem(
            statusCode: StatusCodes.Status403Forbidden,
            title: "Licencja nie pozwala na zmiany — aplikacja działa w trybie tylko do odczytu.",
            detail: status.Message,
            extensions: new Dictionary<string, object?> { ["code"] = "license_read_only", ["state"] = status.State })
            .ExecuteAsync(context);
    }
}
