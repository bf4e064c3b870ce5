/*
 * Stores and reads clients with their investments, and searches them. Every method opens its own
 * context from the factory and disposes it before returning. Reads are untracked. Updates load a
 * tracked entity, check the caller's version against the stored one, copy fields across and then
 * save. Search loads the candidate rows, then filters and sorts them in memory.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Clients;

namespace LorbeZo.Local.Infrastructure.Data;

/// <summary>EF Core persistence for clients and investments, including client search.</summary>
/// <remarks>Contexts are short-lived per request; callers must not share instances.</remarks>
public sealed class ClientRepository : IClientRepository
{
    /// <summary>
    /// One shared Polish comparer, used to order search results by name.
    /// </summary>
    private static readonly CompareInfo Polish = CultureInfo.GetCultureInfo("pl-PL").CompareInfo;

    private readonly IDbContextFactory<LorbeZoDbContext> _factory;
    private readonly TimeProvider _clock;

    public ClientRepository(IDbContextFactory<LorbeZoDbContext> factory, TimeProvider clock)
    {
        _factory = factory;
        _clock = clock;
    }

    public async Task<Client?> FindAsync(string clientId, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        return await db.Clients.AsNoTracking().Include(c => c.Investments)
            .FirstOrDefaultAsync(c => c.Id == clientId, cancellationToken);
    }

    public async Task<IReadOnlyList<Client>> QueryAsync(string? text, bool includeArchived, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Only the archive filter runs in the database. The text match runs in memory on every
        // loaded client, so the whole set is read each time.
        var all = await db.Clients.AsNoTracking().Include(c => c.Investments)
            .Where(c => includeArchived || !c.Archived).ToListAsync(cancellationToken);
        // If the needle normalizes to an empty string, every loaded client passes the filter.
        var needle = SearchText.Normalize(text);
        return all
            .Where(c => needle.Length == 0 || Haystack(c).Contains(needle, StringComparison.Ordinal))
            .OrderBy(c => c.Name, Comparer<string>.Create(
                (a, b) => Polish.Compare(a, b, CompareOptions.IgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// string.Join treats null members as empty strings. A missing investment address is replaced
    /// with "" explicitly. The joined text is normalized like the needle, so both sides are
    /// compared in the same form.
    /// </summary>
    private static string Haystack(Client c) => SearchText.Normalize(string.Join(' ',
        new[] { c.Name, c.TaxId, c.Email, c.Phone, c.Address }
            .Concat(c.Investments.SelectMany(i => new[] { i.Name, i.Address ?? "" }))));

    public async Task<Client> AddAsync(Client client, CancellationToken cancellationToken)
    {
        // Validation runs before any field is changed, so invalid input leaves the passed object
        // as it was.
        Validate(client);
        var now = _clock.GetUtcNow().UtcDateTime;
        // A caller-supplied Id is kept and a new one is generated only when it is null or empty.
        // The passed object is changed in place and returned.
        client.Id = string.IsNullOrEmpty(client.Id) ? Ids.Client() : client.Id;
        client.CreatedAt = now;
        client.UpdatedAt = now;
        client.Version = 1;
        foreach (var investment in client.Investments)
        {
            investment.Id = string.IsNullOrEmpty(investment.Id) ? Ids.Investment() : investment.Id;
            // Each investment gets the client's final Id, including a newly generated one, before
            // the graph is added.
            investment.ClientId = client.Id;
            investment.CreatedAt = now;
        }

        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        db.Clients.Add(client);
        await db.SaveChangesAsync(cancellationToken);
        return client;
    }

    public async Task<Client> UpdateAsync(Client client, int expectedVersion, CancellationToken cancellationToken)
    {
        Validate(client);
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var existing = await db.Clients.Include(c => c.Investments)
            .FirstOrDefaultAsync(c => c.Id == client.Id, cancellationToken)
            ?? throw new EntityNotFoundException("Nie znaleziono klienta " + client.Id + ".");
        // Optimistic check: with expectedVersion 3 and stored Version 3, the save writes 4. A
        // second caller still holding 3 then gets a conflict.
        if (existing.Version != expectedVersion)
        {
            throw new ConcurrencyConflictException("Dane klienta zostały zmienione w międzyczasie. Odśwież je i zapisz ponownie.");
        }

        // Only contact fields are copied. Archived, CreatedAt and Investments on the incoming
        // object are ignored.
        existing.Kind = client.Kind;
        existing.Name = client.Name;
        existing.ContactPerson = client.ContactPerson;
        existing.TaxId = client.TaxId;
        existing.Email = client.Email;
        existing.Phone = client.Phone;
        existing.Address = client.Address;
        existing.Notes = client.Notes;
        existing.UpdatedAt = _clock.GetUtcNow().UtcDateTime;
        existing.Version = expectedVersion + 1;
        await db.SaveChangesAsync(cancellationToken);
        return existing;
    }

    public async Task<Client> SetArchivedAsync(string clientId, bool archived, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var client = await db.Clients.Include(c => c.Investments)
            .FirstOrDefaultAsync(c => c.Id == clientId, cancellationToken)
            ?? throw new EntityNotFoundException("Nie znaleziono klienta " + clientId + ".");
        client.Archived = archived;
        client.UpdatedAt = _clock.GetUtcNow().UtcDateTime;
        // There is no version check here, but the bump makes edits based on the old version fail
        // in UpdateAsync.
        client.Version++;
        await db.SaveChangesAsync(cancellationToken);
        return client;
    }

    public async Task<Investment> AddInvestmentAsync(string clientId, Investment investment, CancellationToken cancellationToken)
    {
        new ValidationErrors().AddIf(string.IsNullOrWhiteSpace(investment.Name), "name", "Podaj nazwę inwestycji.").ThrowIfAny();
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // This existence query loads no client data. Adding an investment does not change the
        // client's Version or UpdatedAt.
        if (!await db.Clients.AnyAsync(c => c.Id == clientId, cancellationToken))
        {
            throw new EntityNotFoundException("Nie znaleziono klienta " + clientId + ".");
        }

        investment.Id = string.IsNullOrEmpty(investment.Id) ? Ids.Investment() : investment.Id;
        investment.ClientId = clientId;
        investment.CreatedAt = _clock.GetUtcNow().UtcDateTime;
        db.Investments.Add(investment);
        await db.SaveChangesAsync(cancellationToken);
        return investment;
    }

    /// <summary>
    /// Collects all errors and throws them together. A null or empty email passes; only a non-empty
    /// one without '@' fails.
    /// </summary>
    private static void Validate(Client client) => new ValidationErrors()
        .AddIf(string.IsNullOrWhiteSpace(client.Name), "name", "Podaj nazwę klienta.")
        .AddIf(client.Email is { Length: > 0 } email && !email.Contains('@'), "email", "Podaj poprawny adres e-mail.")
        .ThrowIfAny();
}
