/*
 * Registers the client HTTP routes under one group: a list with an optional text filter and
 * archived toggle, a single-client read, create, versioned update, archive and adding an
 * investment. All reads and writes go through IClientRepository. Routes that return a full client
 * after reading or changing it use LoadAsync, which re-reads the record and attaches every offer
 * for that client from IOfferIndex. Create skips that lookup.
 */
using Microsoft.AspNetCore.Mvc;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Clients;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Api.Endpoints;

/// <summary>
/// Endpoints klientów: CRUD (lekka wyszukiwarka), archiwizacja oraz dodawanie inwestycji.
/// </summary>
internal static class ClientEndpoints
{
    public static void MapClientEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/clients").WithTags("Clients");

        group.MapGet("", async (
            IClientRepository repository, string? q, bool? includeArchived, CancellationToken ct) =>
        {
            // When includeArchived is omitted it becomes false, so archived clients are left out
            // unless the caller asks for them.
            var clients = await repository.QueryAsync(q, includeArchived ?? false, ct);
            return clients.Select(c => c.ToListItem()).ToList();
        })
        .WithName("listClients");

        group.MapGet("/{clientId}", async (string clientId, IClientRepository repository, IOfferIndex index, CancellationToken ct) =>
        {
            return await LoadAsync(clientId, repository, index, ct);
        })
        .WithName("getClient");

        group.MapPost("", async (ClientInput input, IClientRepository repository, IOfferIndex index, CancellationToken ct) =>
        {
            // No id is passed into ToClient here; the returned record supplies the Id used in the
            // Location URL.
            var created = await repository.AddAsync(input.ToClient(null), ct);
            // A just-created client is given an empty offer list instead of querying the offer
            // index.
            return Results.Created($"/api/clients/{created.Id}", created.ToDto(Array.Empty<OfferSummary>()));
        })
        .WithName("createClient")
        .Produces<ClientDto>(StatusCodes.Status201Created);

        group.MapPut("/{clientId}", async (string clientId, ClientInput input, IClientRepository repository, IOfferIndex index, CancellationToken ct) =>
        {
            // A missing version stops the update before the repository is touched and is reported
            // as a validation error under the key "version"; otherwise the value is handed to
            // UpdateAsync with the changed record.
            var version = input.Version ?? throw new DomainValidationException(new Dictionary<string, string[]>
            {
                ["version"] = new[] { "Brak wersji rekordu — odśwież formularz." }
            });
            await repository.UpdateAsync(input.ToClient(clientId), version, ct);
            // Re-reading after the write makes the response show the stored state and current
            // offers rather than echo the input.
            return await LoadAsync(clientId, repository, index, ct);
        })
        .WithName("updateClient");

        group.MapPost("/{clientId}/archive", async (string clientId, ArchiveRequest request, IClientRepository repository, IOfferIndex index, CancellationToken ct) =>
        {
            // The flag is applied as sent, so the same route also un-archives when Archived is
            // false.
            await repository.SetArchivedAsync(clientId, request.Archived, ct);
            return await LoadAsync(clientId, repository, index, ct);
        })
        .WithName("archiveClient");

        group.MapPost("/{clientId}/investments", async (string clientId, InvestmentInput input, IClientRepository repository, CancellationToken ct) =>
        {
            // Text fields are trimmed; a missing name becomes an empty string, while a missing
            // address or notes stays null.
            var investment = await repository.AddInvestmentAsync(
                clientId,
                new Investment
                {
                    Name = input.Name?.Trim() ?? string.Empty,
                    Address = input.Address?.Trim(),
                    Notes = input.Notes?.Trim()
                }, ct);
            return new InvestmentDto(investment.Id, investment.Name, investment.Address, investment.Notes);
        })
        .WithName("addInvestment");
    }

    private static async Task<ClientDto> LoadAsync(string clientId, IClientRepository repository, IOfferIndex index, CancellationToken ct)
    {
        var client = await repository.FindAsync(clientId, ct)
                     ?? throw new EntityNotFoundException($"Nie znaleziono klienta {clientId}.");
        // IncludeArchived is true so archived offers still show on the client's detail view.
        var offers = await index.QueryAsync(new OfferQuery { ClientId = clientId, IncludeArchived = true }, ct);
        return client.ToDto(offers);
    }
}
