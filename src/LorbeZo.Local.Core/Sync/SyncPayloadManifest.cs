/*
 * Init-only record describing one sync transfer: who sent it, under which pairing and scope, and
 * the product, alias, client, offer, brand and draft data it carries. The four identity fields
 * must be set at construction, while every collection defaults to empty, so consumers can iterate
 * without null checks.
 */
using LorbeZo.Contracts.Sync;

namespace LorbeZo.Local.Core.Sync;

/// <summary>
/// Payload transferred inside the encrypted sync envelope.
/// </summary>
public sealed record SyncPayloadManifest
{
    public required string EnvelopeId { get; init; }

    public required Guid PairingId { get; init; }

    public required string SenderInstallationId { get; init; }

    public required string SenderDeviceName { get; init; }

    public DevicePlatform SenderPlatform { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public SyncScopePolicyDto AppliedScope { get; init; } = new();

    public IReadOnlyList<ProductSyncDto> Products { get; init; } = [];

    public IReadOnlyList<ProductIdAliasSyncDto> ProductIdAliases { get; init; } = [];

    public IReadOnlyList<ProductCodeAliasSyncDto> ProductCodeAliases { get; init; } = [];

    public IReadOnlyList<ClientSyncDto> Clients { get; init; } = [];

    public IReadOnlyList<OfferSyncDto> Offers { get; init; } = [];

    /// <summary>
    /// Brand is the only nullable member; null means the payload carries no brand data.
    /// </summary>
    public BrandSyncDto? Brand { get; init; }

    public IReadOnlyList<MobileFieldDraftDto> MobileFieldDrafts { get; init; } = [];

    /// <summary>
    /// Defaults to an empty dictionary rather than null, matching the list defaults above.
    /// </summary>
    public IReadOnlyDictionary<string, string> Blobs { get; init; } = new Dictionary<string, string>();
}
