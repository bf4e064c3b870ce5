namespace LorbeZo.Local.Core.Pricing;

/// <summary>
/// Wynik przeliczenia ilości na opakowania. <see cref="RequiredQuantity"/> zawiera już zapas;
/// <see cref="BilledQuantity"/> i <see cref="BilledUnit"/> to ilość i jednostka do rozliczenia.
/// </summary>
public sealed record PackagingResult(decimal RequiredQuantity, decimal Packages, decimal SalesQuantity, decimal BilledQuantity, string BilledUnit);
