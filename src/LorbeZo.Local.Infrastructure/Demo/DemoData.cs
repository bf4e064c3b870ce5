/*
 * Loads demo offers from Markdown embedded in the assembly, parses them into OfferDocuments, and
 * renders them to HTML through a public projection with a fixed demo brand. LongOffer pads the
 * default demo with generated lines.
 */
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Infrastructure.Documents;
using LorbeZo.Local.Infrastructure.Rendering;

namespace LorbeZo.Local.Infrastructure.Demo;

public static class DemoData
{
    public static string OfferMarkdown(string name = "offer-demo")
    {
        // A missing resource throws instead of yielding an empty offer.
        using var stream = typeof(DemoData).Assembly.GetManifestResourceStream($"LorbeZo.Local.Infrastructure.Demo.{name}.md")
            ?? throw new InvalidOperationException($"Missing embedded demo offer {name}.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static OfferDocument Offer() => OfferMarkdownSerializer.Parse(OfferMarkdown());

    /// <summary>
    /// Other offer types fall back to the default demo.
    /// </summary>
    public static OfferDocument Sample(OfferType type) => type switch
    {
        OfferType.Materials => OfferMarkdownSerializer.Parse(OfferMarkdown("offer-demo-materials")),
        OfferType.Services => OfferMarkdownSerializer.Parse(OfferMarkdown("offer-demo-services")),
        _ => Offer(),
    };

    public static string RenderHtml(OfferDocument offer) => OfferHtmlRenderer.Render(PublicOfferProjection.From(offer), Brand, null);

    public static OfferDocument LongOffer(int extraLines = 60)
    {
        OfferDocument offer = Offer();
        List<OfferItem> items = [.. offer.Metadata.Items];
        // Each generated line varies by index: i=3 gets tax code 8 and price 13.05, i=10 gets a
        // 0.05 discount; zero or negative extraLines adds none.
        for (int i = 1; i <= extraLines; i++)
        {
            items.Add(new OfferItem
            {
                LineId = $"line-x{i:000}",
                Kind = LorbeZo.Local.Core.Catalog.ItemKind.Labor,
                NameSnapshot = $"Pozycja testowa {i} — zażółć gęślą jaźń",
                Quantity = i,
                Unit = "m2",
                UnitPriceNet = 10.05m + i,
                TaxCode = i % 3 == 0 ? "8" : "23",
                DiscountRate = i % 10 == 0 ? 0.05m : 0m,
            });
        }

        // A with-expression builds a new offer; the parsed original is left unchanged.
        return offer with { Metadata = offer.Metadata with { Items = items } };
    }

    public static BrandProfile Brand { get; } = new("Przykładowa Firma Budowlana", "#1E3A5F", null, "Dane demonstracyjne");
}
