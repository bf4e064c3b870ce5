/*
 * Gates requests under /api and /render, except the health and envelope endpoints. A request
 * reaches the next handler only if its Origin passes the check and its session header matches the
 * configured token. The origin check runs first, so a disallowed origin gets 403 even when the
 * token is right. A wrong or missing token gets 401.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace LorbeZo.Local.Api.Security;

/// <summary>
/// Normal API and render calls must carry the session header.
/// </summary>
internal sealed class SessionGuardMiddleware
{
    public const string HeaderName = "X-OB-Session";
    private readonly RequestDelegate _next;
    private readonly byte[] _token;
    private readonly HashSet<string> _devOrigins;

    public SessionGuardMiddleware(RequestDelegate next, IOptions<LocalApiOptions> options)
    {
        _next = next;
        // The token is encoded once here so each request compares raw bytes. An empty configured
        // token makes every guarded request fail with 401.
        _token = Encoding.UTF8.GetBytes(options.Value.SessionToken);
        _devOrigins = new HashSet<string>(options.Value.AllowedDevOrigins, StringComparer.OrdinalIgnoreCase);
    }

    public Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;
        var guarded = path.StartsWithSegments("/api") || path.StartsWithSegments("/render");
        // StartsWithSegments matches "/api" and "/api/..." but not "/apix". Unguarded paths and
        // these two exact paths skip both checks.
        if (!guarded || path.Equals("/api/health") || path.Equals("/api/sync/p2p/envelope")) return _next(context);
        if (!IsOriginAllowed(context.Request))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        }

        var supplied = Encoding.UTF8.GetBytes(context.Request.Headers[HeaderName].ToString());
        // FixedTimeEquals returns false when lengths differ, so an absent header (zero bytes)
        // fails, and its timing does not depend on where the bytes first differ.
        if (_token.Length == 0 || !CryptographicOperations.FixedTimeEquals(supplied, _token))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Task.CompletedTask;
        }

        return _next(context);
    }

    private bool IsOriginAllowed(HttpRequest request)
    {
        var origin = request.Headers.Origin.ToString();
        // Requests carrying no Origin header pass, so only a present origin is compared.
        if (string.IsNullOrEmpty(origin)) return true;
        var own = $"{request.Scheme}://{request.Host}";
        // The origin must equal the request's own scheme plus host (with port), ignoring case, or
        // appear in the configured dev origins.
        return string.Equals(origin, own, StringComparison.OrdinalIgnoreCase) || _devOrigins.Contains(origin);
    }
}
