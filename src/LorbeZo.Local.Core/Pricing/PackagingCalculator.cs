/*
 * Turns a requested quantity plus a waste allowance into the required quantity, package count,
 * sales quantity and billed quantity and unit. Without packaging, the required quantity is billed
 * in the requested unit with zero packages. With packaging, the requested unit must equal the
 * content unit, and the billing basis picks between package count and content quantity.
 */
namespace LorbeZo.Local.Core.Pricing;

/// <summary>
/// Przeliczenie żądanej ilości (z zapasem) na opakowania i ilość do rozliczenia.
/// </summary>
public static class PackagingCalculator
{
    /// <summary>
    /// Decimal places kept for the required quantity and for package counts that are not rounded
    /// up.
    /// </summary>
    public const int QuantityScale = 3;

    public static PackagingResult Calculate(decimal requested, decimal wasteRate, Packaging? packaging, BillingBasis basis, string requestedUnit)
    {
        if (requested < 0) throw new PricingException("Ilość nie może być ujemna.");
        if (wasteRate < 0 || wasteRate > 1) throw new PricingException("Zapas musi mieścić się w przedziale 0–100%.");

        // For example, 10 with waste 0.15 gives 11.500.
        var required = Math.Round(requested * (1m + wasteRate), QuantityScale, MidpointRounding.AwayFromZero);
        if (packaging is null) return new PackagingResult(required, 0, required, required, requestedUnit);
        if (packaging.ContentPerPackage <= 0) throw new PricingException("Zawartość opakowania musi być większa od zera.");
        // Units are compared as plain strings, and nothing converts between them.
        if (packaging.ContentUnit != requestedUnit)
            throw new PricingException($"Ilość podano w „{requestedUnit}”, a opakowanie produktu jest określone w „{packaging.ContentUnit}”. Podaj ilość w jednostce opakowania.");

        var raw = required / packaging.ContentPerPackage;
        // Rounding up, 11.5 with 5 per package gives 2.3, which becomes 3 packages and a sales
        // quantity of 15. Without rounding up, packages keep three decimals and sales stays at the
        // required quantity.
        var packages = packaging.RoundUpToPackages ? Math.Ceiling(raw) : Math.Round(raw, QuantityScale, MidpointRounding.AwayFromZero);
        var sales = packaging.RoundUpToPackages ? packages * packaging.ContentPerPackage : required;
        return basis == BillingBasis.Package
            ? new PackagingResult(required, packages, sales, packages, packaging.PackageUnit)
            : new PackagingResult(required, packages, sales, sales, packaging.ContentUnit);
    }
}
