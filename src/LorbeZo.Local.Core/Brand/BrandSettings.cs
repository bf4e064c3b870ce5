using System.Text.Json.Serialization;

namespace LorbeZo.Local.Core.Brand;

/// <summary>
/// Dane firmy, sprzedawcy i wygląd dokumentów.
/// </summary>
public sealed record BrandSettings
{
    public int Version { get; init; } = 1;

    /// <summary>Czas zapisu.</summary>
    public DateTime? SavedAt { get; init; }

    /// <summary>
    /// A section missing from the saved JSON keeps this empty default, so HasCompany can read
    /// Company.Name without a null check.
    /// </summary>
    public CompanyProfile Company { get; init; } = new();
    public SellerProfile Seller { get; init; } = new();
    public DocumentDesign Design { get; init; } = new();

    /// <summary>
    /// Czy podano chociaż nazwę firmy.
    /// </summary>
    [JsonIgnore]
    public bool HasCompany => !string.IsNullOrWhiteSpace(Company.Name);
}
