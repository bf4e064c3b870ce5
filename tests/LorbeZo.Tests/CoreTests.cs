using System.Net;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Sources;

namespace LorbeZo.Tests;

/// <summary>Core rules the offer, AI and source jobs rest on: pricing, margins, quantities, FactGuard, UrlGuard.</summary>
public sealed class CoreTests
{
    private static OfferItem Item(string id, decimal quantity, decimal price, string tax = "23", decimal discount = 0m) => new()
    {
        LineId = id, NameSnapshot = id, Quantity = quantity, Unit = "szt", UnitPriceNet = price, TaxCode = tax, DiscountRate = discount,
    };

    [Fact]
    public void Pricing_rounds_each_line_and_totals_vat_per_rate_highest_first()
    {
        OfferTotals totals = PricingCalculator.Calculate([
            Item("a", 3m, 33.335m), Item("b", 2m, 10m, "8", discount: 0.125m), Item("c", 1m, 5m, "zw")]);

        Assert.Equal(100.01m, totals.Lines[0].Net);
        Assert.Equal(2.50m, totals.Lines[1].Discount);
        Assert.Equal(["23", "8", "zw"], totals.VatGroups.Select(g => g.TaxCode));
        Assert.Equal(23.00m, totals.VatGroups[0].Vat);
        Assert.Equal(1.40m, totals.VatGroups[1].Vat);
        Assert.Equal(122.51m, totals.Net);
        Assert.Equal(146.91m, totals.Gross);
    }

    [Fact]
    public void Pricing_refuses_unknown_tax_negative_quantity_and_discount_over_100_percent()
    {
        Assert.Throws<PricingException>(() => PricingCalculator.Calculate([Item("a", 1m, 1m, "7")]));
        Assert.Throws<PricingException>(() => PricingCalculator.Calculate([Item("a", -1m, 1m)]));
        Assert.Throws<PricingException>(() => PricingCalculator.Calculate([Item("a", 1m, 1m, discount: 1.5m)]));
    }

    [Fact]
    public void Margin_gives_markup_over_cost_and_margin_over_revenue_or_null_on_zero()
    {
        Margin margin = MarginCalculator.Calculate(125m, 100m);
        Assert.Equal(25m, margin.Profit);
        Assert.Equal(0.25m, margin.MarkupRate);
        Assert.Equal(0.2m, margin.MarginRate);

        Margin free = MarginCalculator.Calculate(0m, 0m);
        Assert.Null(free.MarkupRate);
        Assert.Null(free.MarginRate);
    }

    [Fact]
    public void Profitability_leaves_lines_without_cost_out_of_the_total()
    {
        var metadata = new OfferMetadata { Id = "off_1", Number = "OF/2026/001", Items = [Item("a", 2m, 50m), Item("b", 1m, 40m)] };
        OfferProfitabilityResult result = OfferProfitability.Calculate(
            new OfferDocument(metadata, []), [new OfferCostLine("a", 30m, "katalog")]);

        Assert.Equal(1, result.LinesWithoutCost);
        Assert.Equal(60m, result.Lines[0].Cost);
        Assert.Null(result.Lines[1].Margin);
        Assert.Equal(100m, result.Total!.Revenue);
        Assert.Equal(40m, result.Total.Profit);
    }

    [Fact]
    public void Quantities_round_up_to_whole_packages()
    {
        var packaging = new Packaging("opak", 10m, "szt", RoundUpToPackages: true);
        PackagingResult packages = PackagingCalculator.Calculate(95m, 0.05m, packaging, BillingBasis.Package, "szt");
        Assert.Equal(99.75m, packages.RequiredQuantity);
        Assert.Equal(10m, packages.BilledQuantity);
        Assert.Equal("opak", packages.BilledUnit);
        Assert.Equal(100m, PackagingCalculator.Calculate(95m, 0.05m, packaging, BillingBasis.Content, "szt").BilledQuantity);
        Assert.Throws<PricingException>(() => PackagingCalculator.Calculate(1m, 0m, packaging, BillingBasis.Content, "m2"));
    }

    [Fact]
    public void FactGuard_folds_polish_text_and_matches_phrases_quotes_and_names()
    {
        Assert.Equal("zolta lodz, platnosc", FactGuard.Fold("Żółta Łódź, Płatność"));
        Assert.Equal(["1200,5", "12", "7"], FactGuard.Numbers("1 200,50 zł za 12,0 m2 i 7 dni"));
        Assert.True(FactGuard.PhraseOccursIn("montaz okien", "Prosimy o MONTAŻ okien, do piątku."));
        Assert.False(FactGuard.PhraseOccursIn("montaż drzwi", "montaż okien i drzwi"));
        Assert.True(FactGuard.QuoteOccursIn("do  końca listopada", "Termin: do końca\nlistopada 2026"));
        Assert.True(FactGuard.NameKeepsTo("Dostawa materiałów", "dostawę materiałów"));
        Assert.False(FactGuard.NameKeepsTo("Montaż rynien", "dostawę materiałów"));
    }

    [Fact]
    public void FactGuard_flags_invented_numbers_prices_and_commitments()
    {
        const string facts = "Pozycje oferty:\n- Malowanie ścian: 120 m2\nPłatność: 14 dni.";
        var generated = FactGuard.CheckGenerated(
            "Pomalujemy 120 m2 ścian w 5 dni za 2 400 zł, z 3-letnią gwarancją.", facts);
        Assert.Contains(generated, v => v.Kind == ViolationKind.InventedNumber && v.Text == "5");
        Assert.Contains(generated, v => v.Kind == ViolationKind.InventedPrice);
        Assert.Contains(generated, v => v.Kind == ViolationKind.InventedCommitment);
        Assert.DoesNotContain(generated, v => v.Text == "120");

        Assert.Empty(FactGuard.CheckGenerated("Pomalujemy 120 m2 ścian, płatność w ciągu 14 dni.", facts));
        var rewrite = FactGuard.CheckRewrite("Malowanie ścian.", "Malowanie 120 m2 ścian.", facts);
        Assert.Equal(ViolationKind.DisallowedQuantity, Assert.Single(rewrite).Kind);
    }

    [Theory]
    [InlineData("http://example.com/")]
    [InlineData("https://localhost/")]
    [InlineData("https://drukarka.local/")]
    [InlineData("https://user:haslo@example.com/")]
    [InlineData("https://127.0.0.1:5000/api/health")]
    [InlineData("https://10.0.0.5/")]
    [InlineData("https://172.20.1.1/")]
    [InlineData("https://[::1]/")]
    [InlineData("https://[fd00::1]/")]
    public void UrlGuard_refuses_non_https_local_names_user_info_and_private_addresses(string url)
    {
        Assert.Null(UrlGuard.Parse(url));
    }

    [Fact]
    public async Task UrlGuard_refuses_a_public_name_that_resolves_to_a_private_address()
    {
        var guard = new UrlGuard((host, _) => Task.FromResult(host == "intranet.example.com"
            ? new[] { IPAddress.Parse("93.184.216.34"), IPAddress.Parse("::ffff:192.168.1.10") }
            : new[] { IPAddress.Parse("93.184.216.34") }));

        Assert.False(await guard.IsAllowedAsync(new Uri("https://intranet.example.com/"), default));
        Assert.True(await guard.IsAllowedAsync(UrlGuard.Parse("https://example.com/oferta")!, default));
    }
}
