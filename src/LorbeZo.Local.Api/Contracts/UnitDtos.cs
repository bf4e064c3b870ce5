using LorbeZo.Local.Core.Units;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>Unit of measure with its quantity kind.</summary>
public sealed record UnitDto(string Code, string Symbol, string Name, QuantityKind Kind);
