/*
 * Immutable records that carry brand settings through the API, with BrandDto nesting the company,
 * seller, design, asset list and templates in one object.
 */
namespace LorbeZo.Local.Api.Contracts;

using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Offers;

/// <summary>
/// Takes its font and header types straight from the core brand namespace, and keeps the colour as
/// a plain string.
/// </summary>
public sealed record DocumentDesignDto(
    string BrandColor,
    DocumentFonts Fonts,
    HeaderLayout Header,
    string LogoAssetId,
    bool FooterCompanyData,
    bool FooterPageNumbers,
    bool SellerCard);

public sealed record BrandAssetDto(
    string Id,
    string Name,
    BrandAssetRole Role,
    string Hint,
    string ContentType,
    long SizeBytes,
    DateTime CreatedAt,
    bool Archived,
    string SanitizeNote);

public sealed record OfferTemplateDto(string Id, OfferType OfferType, string Name, IReadOnlyList<string> Sections);

/// <summary>
/// SavedAt is nullable, so clients must handle a brand that has no save time.
/// </summary>
public sealed record BrandDto(
    int Version,
    DateTime? SavedAt,
    CompanyProfileDto Company,
    SellerProfileDto Seller,
    DocumentDesignDto Design,
    IReadOnlyList<BrandAssetDto> Assets,
    IReadOnlyList<OfferTemplateDto> Templates);
