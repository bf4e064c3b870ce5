namespace LorbeZo.Contracts.Licensing;

/// <summary>
/// Lisans entitlement'ının bildirdiği özellik anahtarları.
/// </summary>
public static class LicenseFeatures
{
    /// <summary>Yerel AI.</summary>
    public const string LocalAi = "local_ai";

    /// <summary>İçe aktarma (import).</summary>
    public const string Imports = "imports";

    /// <summary>Bilinen tüm anahtarlar.</summary>
    public static readonly IReadOnlyList<string> All = [LocalAi, Imports];
}
