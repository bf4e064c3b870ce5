/*
 * Derives pairing check values from device public keys and defines the records for keys, sync
 * scope policy and key publishing. Fingerprint hashes one device's two PEM keys into a short hex
 * identifier. ComputeSas turns two devices' keys into a six-digit code that is the same whichever
 * device is passed first, so both sides can show it and compare. Both go through NormalizePem, so
 * whitespace and line breaks in the PEM text do not change either result. SyncScopePolicyDto pairs
 * its property defaults with three preset factory methods.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LorbeZo.Contracts.Sync;

public static class SasComputation
{
    public static string Fingerprint(
        string signingPublicKeyPem,
        string keyAgreementPublicKeyPem)
    {
        var signing = NormalizePem(signingPublicKeyPem);
        var keyAgreement = NormalizePem(keyAgreementPublicKeyPem);
        var combined = signing + "|" + keyAgreement;
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
        // SHA-256 gives 32 bytes, which is 64 lowercase hex characters, and the first 16
        // characters keep the first 8 bytes.
        return Convert.ToHexStringLower(bytes)[..16];
    }

    public static string ComputeSas(
        DevicePublicKeysDto keysA,
        DevicePublicKeysDto keysB)
    {
        // If either key set is null, the result is the fixed code "000000" and no derivation
        // happens.
        if (keysA == null || keysB == null) return "000000";

        var strA = NormalizePem(keysA.SigningPublicKeyPem) + ":" + NormalizePem(keysA.KeyAgreementPublicKeyPem);
        var strB = NormalizePem(keysB.SigningPublicKeyPem) + ":" + NormalizePem(keysB.KeyAgreementPublicKeyPem);

        // Ordinal ordering makes the input symmetric: if strB sorts before strA, it goes first, so
        // swapping the arguments builds the same string and the same code.
        string sortedConcatenated = string.CompareOrdinal(strA, strB) <= 0
            ? strA + "||" + strB
            : strB + "||" + strA;

        var bytes = Encoding.UTF8.GetBytes(sortedConcatenated);
        // HKDF with the fixed salt and info strings stretches the joined key text into exactly 4
        // output bytes.
        var hkdfBytes = HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            bytes,
            4,
            "LorbeZo.Pairing.SAS.v1"u8.ToArray(),
            "sas-6digit"u8.ToArray());

        uint value = BinaryPrimitives.ReadUInt32BigEndian(hkdfBytes);
        // The modulo keeps six digits and D6 pads with leading zeros, so 4294967295 gives "967295"
        // and 42 gives "000042".
        return (value % 1000000).ToString("D6");
    }

    public static string NormalizePem(string pem)
    {
        // Strips every whitespace character, including line breaks inside the base64 body, and
        // keeps the header and footer lines.
        return new string(pem.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }
}

public sealed record DevicePublicKeysDto(
    string SigningPublicKeyPem,
    string KeyAgreementPublicKeyPem,
    string Fingerprint);

public sealed record SyncScopePolicyDto
{
    public CatalogScopeMode Catalog { get; init; } = CatalogScopeMode.SalesOnly;
    public IReadOnlyList<string>? AllowedCategories { get; init; }
    public ClientsScopeMode Clients { get; init; } = ClientsScopeMode.OfferLinkedOnly;
    public bool IncludeClientNotes { get; init; } = false;
    public OffersScopeMode Offers { get; init; } = OffersScopeMode.SelectedOnly;
    public IReadOnlyList<string>? AllowedOfferIds { get; init; }
    public bool IncludeOfferInternalCosts { get; init; } = false;
    public bool IncludeOfferSourceReferences { get; init; } = false;
    public bool IncludeExportedPdfs { get; init; } = true;
    public bool SyncBrand { get; init; } = false;

    /// <summary>
    /// Enables every category, including internal costs, client notes and brand data.
    /// </summary>
    public static SyncScopePolicyDto FullOwnDevice() => new()
    {
        Catalog = CatalogScopeMode.FullWithCosts,
        Clients = ClientsScopeMode.All,
        IncludeClientNotes = true,
        Offers = OffersScopeMode.All,
        IncludeOfferInternalCosts = true,
        IncludeOfferSourceReferences = true,
        IncludeExportedPdfs = true,
        SyncBrand = true
    };

    /// <summary>
    /// Same as FullOwnDevice except that the catalog is sales-only, internal offer costs are
    /// excluded and the brand is not synced.
    /// </summary>
    public static SyncScopePolicyDto MobileCompanion() => new()
    {
        Catalog = CatalogScopeMode.SalesOnly,
        Clients = ClientsScopeMode.All,
        IncludeClientNotes = true,
        Offers = OffersScopeMode.All,
        IncludeOfferInternalCosts = false,
        IncludeOfferSourceReferences = true,
        IncludeExportedPdfs = true,
        SyncBrand = false
    };

    /// <summary>
    /// Sets the same values as the property defaults, with AllowedCategories and AllowedOfferIds
    /// left null as in the other presets.
    /// </summary>
    public static SyncScopePolicyDto DefaultCollaborator() => new()
    {
        Catalog = CatalogScopeMode.SalesOnly,
        Clients = ClientsScopeMode.OfferLinkedOnly,
        IncludeClientNotes = false,
        Offers = OffersScopeMode.SelectedOnly,
        IncludeOfferInternalCosts = false,
        IncludeOfferSourceReferences = false,
        IncludeExportedPdfs = true,
        SyncBrand = false
    };
}

/// <summary>
/// Sends a device's public keys together with the activation, credential, installation and platform
/// values that go with them.
/// </summary>
public sealed record PublishDeviceKeysRequest(
    string ActivationId,
    string DeviceCredential,
    string InstallationId,
    DevicePlatform Platform,
    DevicePublicKeysDto PublicKeys);
