/*
 * Builds the brand data used to render offers to HTML through OfferHtmlRenderer. There are two
 * paths. The historical path loads the brand version stored in the offer and overlays the seller
 * snapshot saved in the offer. The preview and generation path picks a brand through
 * BrandForAsync, or uses an unsaved draft brand, and picks the seller through EffectiveSeller.
 * Both paths end in ProfileAsync, which turns BrandSettings into a BrandProfile and embeds assets
 * as data URIs.
 */
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Infrastructure.Rendering;

public sealed class OfferRenderService(IBrandStore brand)
{
    // Dokument wystawiony wczesniej historycznie renderuje w marce z chwili wystawienia (numer szablonu),
    // dane sprzedawcy bierze z niego — a nie biezace ustawienia i kontakty po drodze.
    public async Task<(BrandSettings Brand, bool Fallback)> HistoricalBrandAsync(
        OfferMetadata metadata, CancellationToken ct)
    {
        // A TemplateVersion of zero or less skips the lookup. Fallback is true when the lookup was
        // skipped or found no version, and the current brand is used instead.
        var historical = metadata.TemplateVersion > 0
            ? await brand.GetVersionAsync(metadata.TemplateVersion, ct)
            : null;

        var current = historical ?? await brand.GetCurrentAsync(ct);
        var seller = metadata.Seller;
        // Only identity fields are replaced from the snapshot; design, tagline, website and photo
        // stay from the chosen brand. The snapshot's email and phone go into both the company and
        // the seller.
        return (current with
        {
            Company = current.Company with { Name = seller.CompanyName, Address = seller.CompanyAddress, TaxId = seller.CompanyTaxId, Email = seller.Email, Phone = seller.Phone },
            Seller = current.Seller with { Name = seller.PersonName, Role = seller.PersonRole, Email = seller.Email, Phone = seller.Phone },
        },
        historical is null);
    }

    public async Task<string> RenderHistoricalAsync(OfferDocument document, CancellationToken ct)
    {
        // The Fallback flag is ignored here; rendering goes on with whichever brand was found.
        var (brand, _) = await HistoricalBrandAsync(document.Metadata, ct);
        var offer = PublicOfferProjection.From(document);
        var profile = await ProfileAsync(brand, OfferTemplates.Of(document.Metadata), offer.Seller, ct);

        return OfferHtmlRenderer.Render(offer, profile);
    }

    // Marka podgladu i generowania: dokument wystawiony w wersji marki, ktorej juz nie ma
    // albo ktora nie ma danych firmy, idzie na biezaca wersje —
    // zamiast pustej domyslnej firmy.
    public async Task<BrandSettings> BrandForAsync(OfferMetadata metadata, CancellationToken cancellationToken)
    {
        // Drafts always use the current brand. An issued offer keeps its own version only if that
        // version exists and has company data.
        if (OfferStatusRules.IsIssued(metadata.Status))
        {
            var historical = await brand.GetVersionAsync(metadata.TemplateVersion, cancellationToken);
            if (historical is { HasCompany: true }) return historical;
        }

        return await brand.GetCurrentAsync(cancellationToken);
    }

    // Roboczy dokument bierze sprzedawce z biezacej marki; dokument wystawiony zawsze swojego zapisanego.
    public static SellerSnapshot EffectiveSeller(OfferMetadata metadata, BrandSettings settings) =>
        !OfferStatusRules.IsIssued(metadata.Status) && settings.HasCompany
            ? SellerFrom(settings)
            : metadata.Seller;

    /// <summary>
    /// Seller email and phone fall back to the company's values. For example, a null seller email
    /// with company email "biuro@x" gives "biuro@x".
    /// </summary>
    public static SellerSnapshot SellerFrom(BrandSettings settings) => new()
    {
        CompanyName = settings.Company.Name,
        CompanyAddress = settings.Company.Address,
        CompanyTaxId = settings.Company.TaxId,
        PersonName = settings.Seller.Name,
        PersonRole = settings.Seller.Role,
        Email = settings.Seller.Email ?? settings.Company.Email,
        Phone = settings.Seller.Phone ?? settings.Company.Phone,
    };

    public async Task<(PublicOffer offer, BrandSettings brand)> PublicAsync(
        OfferDocument document, CancellationToken cancellationToken, BrandSettings? draftBrand = null)
    {
        // A draft brand replaces the stored brand lookup completely, so a preview shows unsaved
        // form values.
        var settings = draftBrand ?? await BrandForAsync(document.Metadata, cancellationToken);
        // A draft brand with company data supplies the seller. Otherwise EffectiveSeller decides,
        // which for a draft brand without company gives the stored seller.
        var offer = PublicOfferProjection.From(document with
        {
            // Roboczy podglad niesie zestaw zmieniony jeszcze niezapisany (z formularza), jak ustawienia marki.
            Metadata = document.Metadata with { Seller = draftBrand is { HasCompany: true } ? SellerFrom(draftBrand) : EffectiveSeller(document.Metadata, settings) },
        });

        return (offer, settings);
    }

    public async Task<string> RenderAsync(
        OfferDocument document, CancellationToken cancellationToken, BrandSettings? draftBrand = null, PreviewMarks? marks = null)
    {
        var (offer, settings) = await PublicAsync(document, cancellationToken, draftBrand);
        var profile = await ProfileAsync(settings, OfferTemplates.Of(document.Metadata), offer.Seller, cancellationToken);

        return OfferHtmlRenderer.Render(offer, profile, marks);
    }

    public async Task<BrandProfile> ProfileAsync(
        BrandSettings settings, OfferTemplate template, PublicSeller seller, CancellationToken cancellationToken)
    {
        var design = settings.Design;
        // Without company data in the brand, the company and person are rebuilt from the public
        // seller, so the footer and seller card still have content.
        var company = settings.HasCompany ? settings.Company : new CompanyProfile
        {
            Name = seller.CompanyName,
            Address = seller.CompanyAddress,
            TaxId = seller.CompanyTaxId,
        };
        var person = settings.HasCompany ? settings.Seller : new SellerProfile
        {
            Name = seller.PersonName,
            Role = seller.PersonRole,
            Email = seller.Email,
            Phone = seller.Phone,
        };

        // Empty parts are dropped, and email is preferred over phone. Example: Name "A", TaxId
        // "123", Email null, Phone "555", the rest null gives "A · NIP 123 · 555".
        var footerLine = design.FooterCompanyData
            ? string.Join(" · ", new[] { company.Name, company.Address, company.TaxId is { } tax ? "NIP " + tax : null, company.Email ?? company.Phone, company.Website }
                .Where(v => !string.IsNullOrWhiteSpace(v)))
            : null;

        SellerCard? card = null;
        // The card needs the card option turned on and a non-null person name. Person contact
        // fields fall back to the company's.
        if (design.SellerCard && person.Name is { } personName)
        {
            card = new SellerCard(
                personName,
                person.Role,
                company.Name,
                person.Phone ?? company.Phone,
                person.Email ?? company.Email,
                person.FooterLink,
                await DataUriAsync(person.PhotoAssetId, cancellationToken));
        }

        return new BrandProfile(
            CompanyName: company.Name,
            BrandColor: design.BrandColor,
            LogoDataUri: await DataUriAsync(design.LogoAssetId, cancellationToken))
        {
            Fonts = design.Fonts ?? default,
            Header = design.Header,
            Tagline = company.Tagline,
            FooterCompanyLine = string.IsNullOrWhiteSpace(footerLine) ? null : footerLine,
            PageNumbers = design.FooterPageNumbers,
            SellerCard = card,
            GroupPricingByKind = template.GroupPricingByKind,
        };
    }

    private async Task<string?> DataUriAsync(string? assetId, CancellationToken cancellationToken)
    {
        // A null id, or an asset the store does not return, gives null, so no image is embedded.
        if (assetId is null) return null;
        var asset = await brand.ReadAssetAsync(assetId, cancellationToken);
        return asset is null
            ? null
            : $"data:{asset.ContentType};base64,{Convert.ToBase64String(asset.Bytes)}";
    }
}
