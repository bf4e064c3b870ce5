using LorbeZo.Local.Core.Brand;

namespace LorbeZo.Local.Infrastructure.Rendering;

// Display facts for a document: the tagline, footer company line and page numbers are explicit settings.
public sealed record BrandProfile(
    string CompanyName,
    string BrandColor = DocumentDesign.DefaultColor,
    string? LogoDataUri = null,
    string? FooterNote = null)
{
    public DocumentFonts Fonts { get; init; } = new();
    public HeaderLayout Header { get; init; }
    public string? Tagline { get; init; }
    /// <summary>
    /// When null, the footer falls back to "Oferta {number} · {company name}".
    /// </summary>
    public string? FooterCompanyLine { get; init; }
    /// <summary>
    /// On by default; false makes the footer's page-number box render nothing instead of "Strona N
    /// z M".
    /// </summary>
    public bool PageNumbers { get; init; } = true;
    public SellerCard? SellerCard { get; init; }
    /// <summary>
    /// Takes effect only when the offer's lines span more than one item kind.
    /// </summary>
    public bool GroupPricingByKind { get; init; }
    public bool EmbedFonts { get; init; } = true;
}

// Who the offer is from, for the signature area: a name and role, an optional portrait and a phone/email/link
// contact block.
public sealed record SellerCard(
    string Name,
    string Role,
    string CompanyName,
    string? Phone,
    string? Email,
    string? Link,
    string? PhotoDataUri);
