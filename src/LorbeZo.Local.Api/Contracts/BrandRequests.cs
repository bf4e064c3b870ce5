/*
 * Defines the request bodies for the brand endpoints and converts between stored brand settings
 * and the API DTOs. ToDto builds the full brand view from settings plus an asset list, converting
 * each asset with the per-asset ToDto and appending the offer templates. ToSettings turns the
 * three incoming DTO parts into a fresh BrandSettings and sets no version or save time.
 */
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Api.Contracts;

// PUT /api/brand — kopia stanu marki z optymistyczną wersją. `ExpectedVersion`: zapis ze
// starszej wersji → konflikt, nie `lost update` po cichu.
public sealed record SaveBrandRequest(
    int ExpectedVersion,
    CompanyProfileDto Company,
    SellerProfileDto Seller,
    DocumentDesignDto Design);

// POST /api/brand/preview — operator kontroluje wygląd oferty *przed* zapisem. Ten sam
// zestaw pól co `SaveBrandRequest`, bez `ExpectedVersion`, za to z rodzajem oferty.
public sealed record BrandPreviewRequest(
    CompanyProfileDto Company,
    SellerProfileDto Seller,
    DocumentDesignDto Design,
    OfferType OfferType);

// PUT /api/brand/assets/{id} — opis i przypisana rola zasobu marki.
public sealed record UpdateBrandAssetRequest(
    string Name,
    BrandAssetRole Role,
    string? Hint);

// POST /api/brand/assets/{id}/archive — odwracalne, `Archived = false` odwraca.
public sealed record ArchiveBrandAssetRequest(bool Archived);

/// <summary>
/// Conversion helpers between core brand types and API contracts, kept internal to this assembly.
/// </summary>
internal static class BrandMapping
{
    /// <summary>
    /// Version and SavedAt pass through unchanged, and missing fonts are shown as
    /// DocumentFonts.Plex. Templates come from OfferTemplates.All rather than from the settings, so
    /// the template list does not depend on the stored brand.
    /// </summary>
    public static BrandDto ToDto(this BrandSettings s, IReadOnlyList<BrandAsset> assets) => new(
        s.Version,
        s.SavedAt,
        new CompanyProfileDto(s.Company.Name, s.Company.Tagline, s.Company.Address, s.Company.TaxId,
            s.Company.Phone, s.Company.Email, s.Company.Website),
        new SellerProfileDto(s.Seller.Name, s.Seller.Role, s.Seller.Phone, s.Seller.Email,
            s.Seller.FooterLink, s.Seller.PhotoAssetId),
        new DocumentDesignDto(s.Design.BrandColor, s.Design.Fonts ?? DocumentFonts.Plex, s.Design.Header,
            s.Design.LogoAssetId, s.Design.FooterCompanyData, s.Design.FooterPageNumbers, s.Design.SellerCard),
        [.. assets.Select(a => a.ToDto())],
        [.. OfferTemplates.All.Select(t => new OfferTemplateDto(t.Id, t.OfferType, t.Name, t.Sections))]);

    /// <summary>
    /// A plain field-by-field copy that keeps archived assets and their Archived flag and sanitize
    /// note, leaving any filtering to whoever builds the asset list.
    /// </summary>
    public static BrandAssetDto ToDto(this BrandAsset a) => new(
        a.Id, a.Name, a.Role, a.Hint,
        a.ContentType, a.SizeBytes, a.CreatedAt, a.Archived, a.SanitizeNote);

    /// <summary>
    /// Blank input is normalized before storage: a null company name becomes "", a null brand
    /// colour becomes DocumentDesign.DefaultColor, and a photo or logo id of "" or "  " becomes
    /// null rather than a reference to a nonexistent asset. Null fonts stay null here and only turn
    /// into Plex when read back through ToDto.
    /// </summary>
    public static BrandSettings ToSettings(CompanyProfileDto company, SellerProfileDto seller, DocumentDesignDto design) => new()
    {
        Company = new CompanyProfile
        {
            Name = company.Name ?? "",
            Tagline = company.Tagline,
            Address = company.Address,
            TaxId = company.TaxId,
            Phone = company.Phone,
            Email = company.Email,
            Website = company.Website,
        },
        Seller = new SellerProfile
        {
            Name = seller.Name,
            Role = seller.Role,
            Phone = seller.Phone,
            Email = seller.Email,
            FooterLink = seller.FooterLink,
            PhotoAssetId = string.IsNullOrWhiteSpace(seller.PhotoAssetId) ? null : seller.PhotoAssetId,
        },
        Design = new DocumentDesign
        {
            BrandColor = design.BrandColor ?? DocumentDesign.DefaultColor,
            Fonts = design.Fonts,
            Header = design.Header,
            LogoAssetId = string.IsNullOrWhiteSpace(design.LogoAssetId) ? null : design.LogoAssetId,
            FooterCompanyData = design.FooterCompanyData,
            FooterPageNumbers = design.FooterPageNumbers,
            SellerCard = design.SellerCard,
        },
    };
}
