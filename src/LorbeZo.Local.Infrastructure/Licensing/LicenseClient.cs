/*
 * Sends licensing and device-pairing requests to the license server as JSON over HTTP and turns
 * each outcome into either a typed result or a LicenseServerException. Every public method is a
 * one-line wrapper that picks the HTTP method, a relative path and the request and response types,
 * then hands off to the single generic SendAsync. SendAsync serializes the request, classifies
 * transport failures and non-success statuses, and calls ProblemAsync to pull the error code and
 * title out of a failed response body.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using LorbeZo.Contracts.Licensing;
using LorbeZo.Contracts.Sync;

namespace LorbeZo.Local.Infrastructure.Licensing;

/// <summary>
/// Realizacja <see cref="ILicenseClient"/> oparta na wstrzykniętym <see cref="HttpClient"/>; ścieżki są względne, adres bazowy ustawia konfiguracja klienta.
/// Błędy serwera: odpowiedź poniżej 500 z kodem ProblemDetails → <see cref="LicenseServerException"/> z tym kodem i tytułem; pozostałe odpowiedzi → komunikat o chwilowej niedostępności;
/// brak połączenia → wyjątek z kodem „network”.
/// </summary>
public sealed class LicenseClient : ILicenseClient
{
    private readonly HttpClient http;

    public LicenseClient(HttpClient http)
    {
        this.http = http;
    }

    /// <inheritdoc />
    public Task<ActivationResponse> ActivateAsync(ActivationRequest request, CancellationToken ct)
    {
        return this.SendAsync<ActivationRequest, ActivationResponse>(HttpMethod.Post, "api/v1/activations", request, ct);
    }

    /// <inheritdoc />
    public Task<RenewalResponse> RenewAsync(RenewalRequest request, CancellationToken ct)
    {
        return this.SendAsync<RenewalRequest, RenewalResponse>(HttpMethod.Post, "api/v1/activations/renew", request, ct);
    }

    /// <inheritdoc />
    public Task ReleaseAsync(ReleaseRequest request, CancellationToken ct)
    {
        // Methods with no result use object as the response type, so a 204 returns at once, while
        // a 2xx with a body is still parsed and a literal JSON null in it raises the
        // empty-response exception.
        return this.SendAsync<ReleaseRequest, object>(HttpMethod.Post, "api/v1/activations/release", request, ct);
    }

    /// <inheritdoc />
    public Task PublishDeviceKeysAsync(PublishDeviceKeysRequest request, CancellationToken ct)
    {
        return this.SendAsync<PublishDeviceKeysRequest, object>(HttpMethod.Post, "api/v1/pairings/keys", request, ct);
    }

    /// <inheritdoc />
    public Task<PairingsOverviewResponse> GetPairingsOverviewAsync(GetPairingsServerRequest request, CancellationToken ct)
    {
        return this.SendAsync<GetPairingsServerRequest, PairingsOverviewResponse>(HttpMethod.Post, "api/v1/pairings/overview", request, ct);
    }

    /// <inheritdoc />
    public Task<PairedPeerServerDto> RequestSameLicensePairingAsync(RequestSameLicensePairingRequest request, CancellationToken ct)
    {
        return this.SendAsync<RequestSameLicensePairingRequest, PairedPeerServerDto>(HttpMethod.Post, "api/v1/pairings/same-license", request, ct);
    }

    /// <inheritdoc />
    public Task<CreatePairingInviteResponse> CreatePairingInviteAsync(CreatePairingInviteRequest request, CancellationToken ct)
    {
        return this.SendAsync<CreatePairingInviteRequest, CreatePairingInviteResponse>(HttpMethod.Post, "api/v1/pairings/invites", request, ct);
    }

    /// <inheritdoc />
    public Task<PairedPeerServerDto> ClaimPairingInviteAsync(ClaimPairingInviteRequest request, CancellationToken ct)
    {
        return this.SendAsync<ClaimPairingInviteRequest, PairedPeerServerDto>(HttpMethod.Post, "api/v1/pairings/claim", request, ct);
    }

    /// <inheritdoc />
    public Task<PairedPeerServerDto> ConfirmPairingAsync(Guid pairingId, ConfirmPairingServerRequest request, CancellationToken ct)
    {
        // The "D" format puts the Guid into the path as 32 hex digits with hyphens and no braces.
        return this.SendAsync<ConfirmPairingServerRequest, PairedPeerServerDto>(HttpMethod.Post, $"api/v1/pairings/{pairingId:D}/confirm", request, ct);
    }

    /// <inheritdoc />
    public Task<PairedPeerServerDto> UpdatePairingScopeAsync(Guid pairingId, UpdatePairingScopeServerRequest request, CancellationToken ct)
    {
        // Scope updates are the only call sent with PUT; every other endpoint uses POST.
        return this.SendAsync<UpdatePairingScopeServerRequest, PairedPeerServerDto>(HttpMethod.Put, $"api/v1/pairings/{pairingId:D}/scope", request, ct);
    }

    /// <inheritdoc />
    public Task RevokePairingAsync(Guid pairingId, RevokePairingServerRequest request, CancellationToken ct)
    {
        return this.SendAsync<RevokePairingServerRequest, object>(HttpMethod.Post, $"api/v1/pairings/{pairingId:D}/revoke", request, ct);
    }

    /// <inheritdoc />
    public Task SendPeerSignalAsync(SendSignalServerRequest request, CancellationToken ct)
    {
        return this.SendAsync<SendSignalServerRequest, object>(HttpMethod.Post, "api/v1/pairings/signals/send", request, ct);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<PeerSignalDto>> PollPeerSignalsAsync(PollSignalsServerRequest request, CancellationToken ct)
    {
        // An empty JSON array deserializes to an empty list and is returned normally, but a 204
        // yields a null list despite the non-nullable return type.
        return this.SendAsync<PollSignalsServerRequest, IReadOnlyList<PeerSignalDto>>(HttpMethod.Post, "api/v1/pairings/signals/poll", request, ct);
    }

    /// <summary>
    /// Success statuses return the deserialized body, and every failure path throws. Cancellation
    /// requested through ct is never converted and propagates as the original exception.
    /// </summary>
    private async Task<TResponse> SendAsync<TRequest, TResponse>(HttpMethod method, string path, TRequest request, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            using HttpRequestMessage msg = new HttpRequestMessage(method, path);
            msg.Content = JsonContent.Create(request);
            response = await this.http.SendAsync(msg, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // The filter lets a caller's cancellation through but treats a TaskCanceledException
            // without it, such as an HttpClient timeout, as lost connectivity, not rejected.
            throw new LicenseServerException("network", "Brak połączenia z serwerem licencji. Sprawdź internet i spróbuj ponownie.", false);
        }
        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    // For reference types default is null, so any caller awaiting a typed result
                    // can receive null here.
                    return default!;
                }
                TResponse? result = await response.Content.ReadFromJsonAsync<TResponse>(ct);
                // Reached when the body is the JSON literal null.
                if (result == null)
                {
                    throw new LicenseServerException("network", "Serwer licencji zwrócił pustą odpowiedź.", false);
                }
                return result;
            }
            var (code, title) = await ProblemAsync(response, ct);
            // Example: 409 with code "x" gives rejected true and the server title; 503 with code
            // "x" keeps "x" but is not rejected and gets the retry message; 500 with no code
            // becomes "network", not rejected.
            bool rejected = code != null && (int)response.StatusCode < 500;
            throw new LicenseServerException(code ?? "network", rejected ? title ?? "Serwer licencji odrzucił żądanie." : "Serwer licencji jest chwilowo niedostępny. Spróbuj ponownie później.", rejected);
        }
    }

    /// <summary>
    /// Reads the whole body as text; an empty or non-JSON body makes Parse throw a JsonException,
    /// which the catch handles.
    /// </summary>
    private static async Task<(string? Code, string? Title)> ProblemAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // A missing or JSON-null "code" falls back to "too_many_attempts" only for status 429,
            // so a 429 counts as rejected even without a problem body.
            string? code = (root.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : null) ?? (response.StatusCode == HttpStatusCode.TooManyRequests ? "too_many_attempts" : null);
            var title = root.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null;
            return (code, title);
        }
        catch (JsonException)
        {
            // The same 429 fallback applies when the body cannot be parsed, and the title is then
            // always null.
            return ((response.StatusCode == HttpStatusCode.TooManyRequests) ? "too_many_attempts" : null, (string?)null);
        }
    }
}
