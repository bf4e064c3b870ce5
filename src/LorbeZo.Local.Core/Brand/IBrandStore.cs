namespace LorbeZo.Local.Core.Brand;

/// <summary>
/// The documents' face, as one versioned settings record (ADR-034, ADR-033): presentation only,
/// so a version is a whole copy of it. Changes are explicit, and export reads the version on screen.
/// </summary>
public interface IBrandStore
{
    /// <summary>
    /// The current version of the settings (version 1 with the defaults before anything is saved).
    /// </summary>
    Task<BrandSettings> GetCurrentAsync(CancellationToken cancellationToken);

    /// <summary>
    /// One version by number, read by the export that shows it on screen.
    /// </summary>
    Task<BrandSettings?> GetVersionAsync(int version, CancellationToken cancellationToken);

    /// <summary>
    /// Saves the settings as a new version, refused when <paramref name="expectedVersion"/> is not
    /// the current one (ADR-033 — two screens editing against one version silently lose a save).
    /// </summary>
    Task<BrandSettings> SaveAsync(BrandSettings settings, int expectedVersion, CancellationToken cancellationToken);

    /// <summary>
    /// The logo and images added so far, newest first, with what each is for.
    /// </summary>
    Task<IReadOnlyList<BrandAsset>> ListAssetsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Adds an image from bytes already read, by the name it was offered under, and what it is for.
    /// </summary>
    Task<BrandAsset> AddAssetAsync(NewAsset asset, CancellationToken cancellationToken);

    /// <summary>
    /// What an image is called and what it is for.
    /// </summary>
    Task<BrandAsset> UpdateAssetAsync(string assetId, string name, BrandAssetRole role, string hint, CancellationToken cancellationToken);

    /// <summary>
    /// Takes an image out of use, or puts it back: the file stays, so what was exported before still renders.
    /// </summary>
    Task<BrandAsset> SetAssetArchivedAsync(string assetId, bool archived, CancellationToken cancellationToken);

    /// <summary>
    /// The bytes and media type an export lays in as a data-URI.
    /// </summary>
    Task<AssetContent?> ReadAssetAsync(string assetId, CancellationToken cancellationToken);
}
