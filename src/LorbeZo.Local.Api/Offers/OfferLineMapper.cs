using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Infrastructure.Data;

namespace LorbeZo.Local.Api.Offers;

/// <summary>
/// Pozycje z formularza (tekst pól) na pozycje dokumentu oferty i ich koszty.
/// Błędy zbiera per pole <c>lines[i].pole</c> i zgłasza razem.
/// </summary>
public sealed class OfferLineMapper(ICatalogRepository catalog)
{
    private const string CatalogCostSource = "Cena zakupu z katalogu";

    /// <summary>
    /// The whole batch is all-or-nothing: every line is checked, all field errors are collected,
    /// and nothing is returned unless every line passes.
    /// </summary>
    public async Task<(IReadOnlyList<OfferItem> Items, IReadOnlyList<OfferCostLine> Costs)> MapAsync(
        IReadOnlyList<OfferLineInput> lines, OfferDocument current, CancellationToken cancellationToken)
    {
        var errors = new ValidationErrors();
        // ToDictionary throws on a duplicate key, so LineIds must be unique within the current
        // document.
        var existing = current.Metadata.Items.ToDictionary(i => i.LineId, StringComparer.Ordinal);
        var items = new List<OfferItem>();
        var costs = new List<OfferCostLine>();

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var key = $"lines[{i}]";
            // A blank LineId means a new line, so a fresh id is generated and there is no previous
            // item to inherit from.
            var lineId = string.IsNullOrWhiteSpace(line.LineId) ? Ids.Line() : line.LineId;
            existing.TryGetValue(lineId, out var before);

            errors.AddIf(string.IsNullOrWhiteSpace(line.Name), $"{key}.name", "Podaj nazwę pozycji.");
            errors.AddIf(string.IsNullOrWhiteSpace(line.Unit), $"{key}.unit", "Podaj jednostkę.");
            errors.AddIf(line.TaxCode is null || !TaxRates.TryGet(line.TaxCode, out _), $"{key}.taxCode", "Wybierz stawkę VAT.");
            var price = DecimalInput.Parse(line.UnitPriceNet, $"{key}.unitPriceNet", errors, required: true);
            var discount = DecimalInput.ParsePercent(line.DiscountPercent, $"{key}.discountPercent", errors);
            var unitCost = DecimalInput.Parse(line.UnitCost, $"{key}.unitCost", errors);

            decimal? quantity;
            var unit = line.Unit?.Trim() ?? "";
            QuantityBasis? basis = null;
            if (line.Basis is { } input)
            {
                // Ilość wynika z zamówionej ilości, zapasu i opakowania produktu.
                var requested = DecimalInput.Parse(input.RequestedQuantity, $"{key}.basis.requestedQuantity", errors, required: true);
                var waste = DecimalInput.ParsePercent(input.WastePercent, $"{key}.basis.wastePercent", errors) ?? 0m;
                var packaging = line.ProductId is { } productId
                    ? (await catalog.FindAsync(productId, cancellationToken))?.ToPackaging()
                    : null;
                // Catalog packaging comes first. If there is no product, it is not found, or it
                // has no packaging, the packaging saved on the existing line is kept.
                packaging ??= before?.QuantityBasis?.Packaging;
                // The requested quantity is expressed in the packaging's content unit when
                // packaging is known, otherwise in the line's own unit.
                var requestedUnit = packaging?.ContentUnit ?? unit;
                quantity = null;
                if (requested is { } ordered)
                {
                    try
                    {
                        var result = PackagingCalculator.Calculate(ordered, waste, packaging, input.BillingBasis, requestedUnit);
                        (quantity, unit) = (result.BilledQuantity, result.BilledUnit);
                        basis = new QuantityBasis(ordered, requestedUnit, waste, packaging, input.BillingBasis);
                    }
                    catch (PricingException exception)
                    {
                        errors.Add($"{key}.basis", exception.Message);
                    }
                }
            }
            else
            {
                quantity = DecimalInput.Parse(line.Quantity, $"{key}.quantity", errors, required: true);
            }

            // Pozycja z błędem nie powstaje; błędy wszystkich pozycji zgłaszamy razem poniżej.
            if (quantity is null || price is null || errors.Has($"{key}.taxCode")) continue;

            // PriceType falls back to the previous item. ReviewNote is cleared only when the line
            // is explicitly marked reviewed; otherwise the previous note carries over.
            var item = new OfferItem
            {
                LineId = lineId,
                ProductId = string.IsNullOrWhiteSpace(line.ProductId) ? null : line.ProductId,
                Kind = line.Kind,
                NameSnapshot = line.Name?.Trim() ?? "",
                DescriptionSnapshot = string.IsNullOrWhiteSpace(line.Description) ? null : line.Description.Trim(),
                Quantity = quantity.Value,
                Unit = unit,
                UnitPriceNet = price.Value,
                DiscountRate = discount ?? 0m,
                TaxCode = line.TaxCode ?? "",
                PriceType = line.PriceType ?? before?.PriceType ?? default,
                PriceDate = line.PriceDate,
                PriceSource = string.IsNullOrWhiteSpace(line.PriceSource) ? null : line.PriceSource.Trim(),
                QuantityBasis = basis,
                ReviewNote = line.Reviewed == true ? null : before?.ReviewNote,
            };
            // Reguły wyceny (ilość nieujemna, rabat 0–100%) sprawdzamy przed zapisem, nie dopiero przy odczycie.
            try
            {
                // Called only for its checks; the computed result is discarded and the item is
                // kept only if no PricingException is thrown.
                PricingCalculator.CalculateLine(item);
                items.Add(item);
            }
            catch (PricingException exception)
            {
                errors.Add(key, exception.Message);
            }
            // Cost is rounded half away from zero. With a price scale of 2, 1.005 becomes 1.01. A
            // line that failed pricing still adds its cost here, but ThrowIfAny then discards the
            // whole result.
            if (unitCost is { } cost)
                costs.Add(new OfferCostLine(lineId, Math.Round(cost, ScaledDecimal.PriceScale, MidpointRounding.AwayFromZero),
                    string.IsNullOrWhiteSpace(line.CostSource) ? null : line.CostSource.Trim()));
        }

        errors.ThrowIfAny();
        return (items, costs);
    }

    /// <summary>Nowa pozycja z produktu katalogu: dane i cena z chwili dodania, koszt z ceny zakupu.</summary>
    public static (OfferItem Item, OfferCostLine? Cost) FromProduct(Product product, DateOnly today)
    {
        var lineId = Ids.Line();
        var packaging = product.ToPackaging();
        var quantity = 1m;
        var unit = product.Unit;
        QuantityBasis? basis = null;
        if (packaging is not null)
        {
            // When the product is sold in its package unit, billing is per package; otherwise it
            // is per content unit.
            var billing = product.Unit == packaging.PackageUnit ? BillingBasis.Package : BillingBasis.Content;
            // Starts from one content unit with no waste. The billed quantity and unit come from
            // the calculator, not from the product.
            var result = PackagingCalculator.Calculate(1m, 0m, packaging, billing, packaging.ContentUnit);
            (quantity, unit) = (result.BilledQuantity, result.BilledUnit);
            basis = new QuantityBasis(1m, packaging.ContentUnit, 0m, packaging, billing);
        }

        var item = new OfferItem
        {
            LineId = lineId,
            ProductId = product.Id,
            Kind = product.ItemKind,
            NameSnapshot = product.Name,
            DescriptionSnapshot = product.ClientDescription,
            Quantity = quantity,
            Unit = unit,
            UnitPriceNet = product.SalePriceNet ?? 0m,
            TaxCode = product.TaxCode ?? TaxRates.ToConfirm,
            PriceType = product.PriceType,
            PriceDate = product.PriceDate ?? today,
            PriceSource = product.PriceSource,
            QuantityBasis = basis,
        };
        // The purchase price is copied as is. Unlike MapAsync, it is not rounded to the price
        // scale.
        var cost = product.PurchasePriceNet is { } purchase
            ? new OfferCostLine(lineId, purchase, CatalogCostSource)
            : null;
        return (item, cost);
    }
}
