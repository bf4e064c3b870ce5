namespace LorbeZo.Local.Core.Pricing;

/// <summary>
/// Sposób pakowania produktu: jednostka opakowania, zawartość jednego opakowania w jednostce
/// ilości oraz to, czy ilość sprzedaży zaokrągla się w górę do pełnych opakowań.
/// </summary>
public sealed record Packaging(string PackageUnit, decimal ContentPerPackage, string ContentUnit, bool RoundUpToPackages);
