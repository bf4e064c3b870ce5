/*
 * Holds a client record and the investments listed under it as plain mutable data, with no checks
 * or behaviour of its own.
 */
namespace LorbeZo.Local.Core.Clients;

public sealed class Client
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public ClientKind Kind { get; set; }
    public string? ContactPerson { get; set; }
    public string? TaxId { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public bool Archived { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int Version { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is null only if a caller assigns null.
    /// </summary>
    public List<Investment> Investments { get; set; } = new();
}

public sealed class Investment
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Nothing here ties this to the Id of the client whose list holds it.
    /// </summary>
    public string ClientId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
}
