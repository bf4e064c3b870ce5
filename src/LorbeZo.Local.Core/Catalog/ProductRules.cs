using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Units;

namespace LorbeZo.Local.Core.Catalog;

/// <summary>
/// One set of rules for create and update, so the toolbar cannot store what a dialog would reject (or the other way round).
/// </summary>
public static class ProductRules
{
    public static void Validate(Product product)
    {
        var errors = new ValidationErrors();
        // Gathers every broken rule before throwing, so the user sees all problems at once.
        Collect(product, errors);
        errors.ThrowIfAny();
    }

    /// <summary>
    /// The same rules as <see cref="Validate"/>, reporting into an existing collector, so a caller that also
    /// supplies parameters can report everything it meets in one pass.
    /// </summary>
    public static void Collect(Product product, ValidationErrors errors)
    {
        errors.AddIf(string.IsNullOrWhiteSpace(product.Name), "name", "Podaj nazwę pozycji.");
        errors.AddIf(!UnitCatalog.TryGet(product.Unit, out var unit), "unit", "Wybierz jednostkę z listy.");
        errors.AddIf(product.TaxCode is not null && !TaxRates.TryGet(product.TaxCode, out _), "taxCode", "Wybierz oznaczenie VAT z listy.");
        // Individual pricing is the only case where a missing sale price passes.
        errors.AddIf(product.PriceType != PriceType.Individual && product.SalePriceNet is null, "salePriceNet", "Podaj cenę sprzedaży albo wybierz wycenę indywidualną.");
        // "is < 0" is false for null, so a missing price is not also reported as negative.
        errors.AddIf(product.SalePriceNet is < 0, "salePriceNet", "Cena nie może być ujemna.");
        errors.AddIf(product.PurchasePriceNet is < 0, "purchasePriceNet", "Koszt nie może być ujemny.");
        // Only the length is checked, so any three characters pass.
        errors.AddIf(product.Currency.Length != 3, "currency", "Waluta musi mieć trzyliterowy kod (np. PLN).");

        // Packaging is optional; its fields are checked only when it is present.
        if (product.Packaging is { } packaging)
        {
            errors.AddIf(packaging.ContentPerPackage <= 0, "packaging.contentPerPackage", "Zawartość opakowania musi być większa od zera.");
            // Kind is read only after TryGet succeeds, because || stops at the first true operand.
            errors.AddIf(!UnitCatalog.TryGet(packaging.PackageUnit, out var packageUnit) || packageUnit.Kind != QuantityKind.Package,
                "packaging.packageUnit", "Wybierz rodzaj opakowania (np. paczka, worek, paleta).");
            errors.AddIf(!UnitCatalog.TryGet(packaging.ContentUnit, out _), "packaging.contentUnit", "Wybierz jednostkę zawartości opakowania.");
        }

        // Keys carry the list index, for example parameters[2].name, so the caller can mark the
        // exact row.
        for (var i = 0; i < product.Parameters.Count; i += 1)
        {
            var parameter = product.Parameters[i];
            errors.AddIf(string.IsNullOrWhiteSpace(parameter.Name), $"parameters[{i}].name", "Podaj nazwę parametru.");
            errors.AddIf(string.IsNullOrWhiteSpace(parameter.Value), $"parameters[{i}].value", "Podaj wartość parametru.");
        }
    }
}
