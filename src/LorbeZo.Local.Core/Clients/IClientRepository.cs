namespace LorbeZo.Local.Core.Clients;

/// <summary>
/// The client register, stored plainly on the client (ADR-002). An offer keeps its
/// import snapshot; this register is the editable business card back.
/// </summary>
public interface IClientRepository
{
    /// <summary>Returns the current client record, including archived ones.</summary>
    Task<Client?> FindAsync(string clientId, CancellationToken cancellationToken);

    /// <summary>
    /// Lists clients newest edit first. <paramref name="text"/> matches the name, NIP and
    /// point of contact; archived clients are left out unless asked for.
    /// </summary>
    Task<IReadOnlyList<Client>> QueryAsync(string text, bool includeArchived, CancellationToken cancellationToken);

    /// <summary>Adds a new client as revision 1.</summary>
    Task<Client> AddAsync(Client client, CancellationToken cancellationToken);

    /// <summary>
    /// Saves a changed client as its next revision, refused when the one on disk is not
    /// <paramref name="expectedVersion"/>.
    /// </summary>
    Task<Client> UpdateAsync(Client client, int expectedVersion, CancellationToken cancellationToken);

    /// <summary>Hides a client from the working list or brings it back, without creating a revision.</summary>
    Task<Client> SetArchivedAsync(string clientId, bool archived, CancellationToken cancellationToken);

    /// <summary>Adds one investment to this client.</summary>
    Task<Investment> AddInvestmentAsync(string clientId, Investment investment, CancellationToken cancellationToken);
}
