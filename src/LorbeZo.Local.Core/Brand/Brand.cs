namespace LorbeZo.Local.Core.Brand;

/// <summary>Dane firmy widoczne w stopce dokumentu.</summary>
public sealed record CompanyProfile
{
    /// <summary>
    /// Never null: an empty default, unlike the optional fields below, so the logo's text fallback
    /// always has a string.
    /// </summary>
    public string Name { get; init; } = "";
    public string? Tagline { get; init; }
    public string? Address { get; init; }
    public string? TaxId { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
    public string? Website { get; init; }
}

/// <summary>
/// Handlowiec — ID proponowany w dossier oferty ze slugu ops_user,
/// edytowalny. Dane na ofercie to snapshot — zmiana profilu nie rusza wystawionych.
/// </summary>
public sealed record SellerProfile
{
    public string? Name { get; init; }
    public string? Role { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
    /// <summary>Wiersz linku w stopce — slot pod opcjonalny link handlowca.</summary>
    public string? FooterLink { get; init; }
    public string? PhotoAssetId { get; init; }
}

/// <summary>Wygląd dokumentu PDF. Watermarki draft/unseal — poza design tokens, udokumentowane.</summary>
public sealed record DocumentDesign
{
    /// <summary>
    /// The BrandColor default, in the #RRGGBB form BrandColor is validated to.
    /// </summary>
    public const string DefaultColor = "#1E3A5F";

    /// <summary>Kolor marki: tytuły, tabela, akcenty. Walidowany do #RRGGBB przy PUT.</summary>
    public string BrandColor { get; init; } = DefaultColor;

    /// <summary>null = zestaw Plex (IBM Plex); ustawione = wybrany zestaw fontów.</summary>
    public DocumentFonts? Fonts { get; init; }

    /// <summary>
    /// Layout nagłówka (ADR-027): Logo — logo i firma po lewej, meta po prawej;
    /// Center — wszystko wyśrodkowane, jedno pod drugim;
    /// Band — ten sam układ na pasku w kolorze marki.
    /// </summary>
    public HeaderLayout Header { get; init; } = HeaderLayout.Logo;

    /// <summary>asset.role=logo — null lub nieistniejący asset → fallback tekst CompanyProfile.Name + iso-mark.</summary>
    public string? LogoAssetId { get; init; }

    /// <summary>
    /// Company data in the footer, page numbers and the seller card are all shown unless switched
    /// off.
    /// </summary>
    public bool FooterCompanyData { get; init; } = true;
    public bool FooterPageNumbers { get; init; } = true;
    public bool SellerCard { get; init; } = true;
}
