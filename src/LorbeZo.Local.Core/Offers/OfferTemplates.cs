/*
 * Defines the three offer templates and the block layout each offer type starts with. OfferService
 * takes the template id and default blocks from here when it creates a draft, while Of resolves
 * the template of a stored offer, falling back to its offer type.
 */
using System.Linq;

namespace LorbeZo.Local.Core.Offers;

public sealed record OfferTemplate(string Id, OfferType OfferType, string Name, IReadOnlyList<string> Sections, bool GroupPricingByKind);

public static class OfferTemplates
{
    /// <summary>
    /// First throws when no template has the type; each of the three types in All has exactly one.
    /// </summary>
    public static OfferTemplate For(OfferType type) => All.First(t => t.OfferType == type);

    /// <summary>
    /// An unknown TemplateId falls back to the template for the offer type instead of failing.
    /// </summary>
    public static OfferTemplate Of(OfferMetadata metadata) =>
        All.FirstOrDefault(t => t.Id == metadata.TemplateId) ?? For(metadata.OfferType);

    /// <summary>
    /// Each layout holds exactly one block of PricingTableType; the discard arm gives Mixed, and
    /// any other type, the mixed layout.
    /// </summary>
    public static IReadOnlyList<OfferBlock> DefaultBlocks(OfferType type) => type switch
    {
        OfferType.Materials => [
            new("intro", null, ""),
            new("pricing", OfferBlock.PricingTableType, "## Lista materiałów"),
            new("delivery", null, "## Dostawa i rozładunek"),
            new("terms", null, "## Płatność i warunki"),
            new("contact", null, "## Kontakt")
        ],
        OfferType.Services => [
            new("intro", null, ""),
            new("overview", null, "## Proponowane rozwiązanie"),
            new("scope", null, "## Zakres prac i wyłączenia"),
            new("schedule", null, "## Harmonogram"),
            new("pricing", OfferBlock.PricingTableType, "## Wycena robocizny"),
            new("acceptance", null, "## Odbiór prac")
        ],
        _ => [
            new("intro", null, ""),
            new("overview", null, "## Proponowane rozwiązanie"),
            new("scope", null, "## Zakres prac"),
            new("pricing", OfferBlock.PricingTableType, "## Wycena: materiały i robocizna"),
            new("terms", null, "## Warunki realizacji"),
            new("contact", null, "## Kontakt i akceptacja")
        ]
    };

    /// <summary>
    /// Only the mixed template groups pricing by kind, since only it prices materials and labour
    /// together.
    /// </summary>
    public static IReadOnlyList<OfferTemplate> All { get; } = [
        new("materials", OfferType.Materials, "Oferta materiałowa",
            ["Nagłówek", "Lista materiałów z wariantami", "Dostawa i rozładunek", "Płatność", "Kontakt"], GroupPricingByKind: false),
        new("services", OfferType.Services, "Usługi budowlane",
            ["Nagłówek", "Rozwiązanie", "Zakres i wyłączenia", "Harmonogram", "Wycena robocizny", "Odbiór"], GroupPricingByKind: false),
        new("mixed", OfferType.Mixed, "Materiały z wykonaniem",
            ["Nagłówek", "Rozwiązanie", "Zakres prac", "Wycena: materiały i robocizna", "Warunki", "Kontakt"], GroupPricingByKind: true)
    ];
}
