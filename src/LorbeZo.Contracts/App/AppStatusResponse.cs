namespace LorbeZo.Contracts.App;

public enum LicenseState { Development, Valid, GracePeriod, Expired, Broken }

public enum AiState { Ready, Busy, Unavailable }

/// <summary>
/// Snapshot for the UI. Company and seller fields are nullable; the two enums carry the AI and
/// license state.
/// </summary>
public sealed record AppStatusResponse(
    string Version,
    string? CompanyName,
    string? SellerName,
    string? SellerRole,
    AiState AiState,
    LicenseState LicenseState);
