/*
 * Immutable record pairing an item kind with a count and a net amount held as a string.
 */
namespace LorbeZo.Local.Api.Contracts;

using LorbeZo.Local.Core.Catalog;

public sealed record OfferGroupDto(ItemKind Kind, int Count, string Net);
