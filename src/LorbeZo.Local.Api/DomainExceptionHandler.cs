using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using LorbeZo.Local.Api.Endpoints;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Infrastructure.Ai;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Documents;

namespace LorbeZo.Local.Api;

/// <summary>
/// Maps domain exceptions to a consistent <c>application/problem+json</c> response,
/// so the client handles errors in a predictable way.
/// </summary>
internal sealed class DomainExceptionHandler(IProblemDetailsService problems) : IExceptionHandler
{
    /// <summary>
    /// Returns false for exceptions it does not map, so later handlers or the default 500 handling
    /// still apply.
    /// </summary>
    public async ValueTask<bool> TryHandleAsync(
        HttpContext context, Exception exception, CancellationToken cancellationToken)
    {
        // The first matching arm wins, so a type derived from another listed type must stay above
        // it. A null errors map gives a plain problem body.
        var (status, title, errors) = exception switch
        {
            DomainValidationException validation => (
                StatusCodes.Status400BadRequest,
                "Popraw zaznaczone pola.",
                validation.Errors.ToDictionary(e => e.Key, e => e.Value)),
            OfferNumberingException numbering => (
                StatusCodes.Status400BadRequest,
                "Popraw ustawienia numeracji.",
                new Dictionary<string, string[]> { [numbering.Field] = [numbering.Message] }),
            PricingException pricing => (StatusCodes.Status400BadRequest, pricing.Message, null),
            EntityNotFoundException or OfferNotFoundException =>
                (StatusCodes.Status404NotFound, exception.Message, null),
            ConcurrencyConflictException or OfferConflictException =>
                (StatusCodes.Status409Conflict, exception.Message, null),

            // A document that will not open — straight to 422 rather than a generic 500.
            OfferFormatException format => (
                StatusCodes.Status422UnprocessableEntity,
                $"Plik oferty jest niepoprawny: {format.Message}", null),

            // A component fault straight to 422 rather than a generic 500.
            ComponentException component => (
                StatusCodes.Status422UnprocessableEntity, component.Message, null),

            // The model is not started (or is not there): the client shows the
            // actionable message instead of a generic failure.
            AiUnavailableException => (StatusCodes.Status503ServiceUnavailable, exception.Message, null),
            ModelBusyException => (StatusCodes.Status409Conflict, exception.Message, null),
            AiFailedException => (StatusCodes.Status502BadGateway, exception.Message, null),

            // These messages go back for the screen to show, next to the link field.
            WebCaptureException capture => (
                StatusCodes.Status422UnprocessableEntity,
                capture.Message,
                new Dictionary<string, string[]> { ["url"] = [capture.Message] }),

            // Links are not available — with its own status so the client can tell it
            // from a bad request.
            Api.Sources.LinksUnavailableException => (StatusCodes.Status501NotImplemented, exception.Message, null),

            _ => (0, "", null)
        };

        // Status 0 marks an unmapped exception; the response is left untouched.
        if (status == 0) return false;

        // Set before the body is written, since the status cannot change once the response starts.
        context.Response.StatusCode = status;
        // With errors, the body gains a field-keyed "errors" map (e.g. "url") for the screen to
        // mark fields. Detail repeats Title so either field carries the message.
        ProblemDetails problem = errors is null
            ? new ProblemDetails { Status = status, Title = title, Detail = title }
            : new HttpValidationProblemDetails(errors)
            {
                Status = status,
                Title = title,
                Detail = title
            };

        // False here means no writer accepted the request, so the exception falls through to other
        // handling.
        return await problems.TryWriteAsync(new ProblemDetailsContext
        {
            HttpContext = context,
            ProblemDetails = problem,
            Exception = exception
        });
    }
}
