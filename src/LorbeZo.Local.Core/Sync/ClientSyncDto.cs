using LorbeZo.Local.Core.Clients;

namespace LorbeZo.Local.Core.Sync;

/// <summary>
/// Investments travel inside the client record.
/// </summary>
public sealed record ClientSyncDto
{
    public required string Id { get; init; }
    public ClientKind Kind { get; init; }
    public required string Name { get; init; }
    public string? ContactPerson { get; init; }
    public string? TaxId { get; init; }
    public string? Email { get; init; }
    public string? Phone { get; init; }
    public string? Address { get; init; }
    public string? Notes { get; init; }
    public bool Archived { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public int Version { get; init; }
    /// <summary>
    /// Defaults to empty, so a client sent without investments reads as having none rather than
    /// null.
    /// </summary>
    public IReadOnlyList<InvestmentSyncDto> Investments { get; init; } = Array.Empty<InvestmentSyncDto>();
}

public sealed record InvestmentSyncDto(string Id, string ClientId, string Name, string? Address, string? Notes, DateTime CreatedAt);
