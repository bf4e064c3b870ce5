using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeZo.Local.Core.Ai;

public sealed record ComponentManifest
{
    public int FormatVersion { get; init; } = 1;
    public DateTime IssuedAt { get; init; }
    public IReadOnlyList<ComponentEntry> Components { get; init; } = [];
}

public sealed record ComponentEntry
{
    public required string Id { get; init; }
    public ComponentKind Kind { get; init; }
    public required string Version { get; init; }
    public required string Url { get; init; }
    public required string Sha256 { get; init; }
    public long Size { get; init; }
    public string? License { get; init; }
    /// <summary>
    /// Default and Fits8Gb are true when the manifest leaves them out.
    /// </summary>
    public bool Default { get; init; } = true;
    public bool Fits8Gb { get; init; } = true;
    public string? Note { get; init; }

    /// <summary>Nazwa pliku wzięta ze ścieżki URL.</summary>
    public string FileName => Path.GetFileName(new Uri(Url).AbsolutePath);

    public bool IsSingleFile => Kind is ComponentKind.Model or ComponentKind.NativeLibrary;
}

public sealed record ComponentStatus(
    ComponentEntry Entry, ComponentState State, long DownloadedBytes, string? Error, string? ErrorCode = null);

/// <summary>
/// Wyjątek obsługi komponentu — <see cref="Code"/> to stabilna etykieta wyniku (np. "no_space"),
/// którą UI zamienia na krótką frazę; <see cref="Exception.Message"/> zostaje czytelny technicznie (log).
/// </summary>
public sealed class ComponentException : Exception
{
    public const string NoSpace = "no_space";
    public const string Network = "network";

    public ComponentException(string message, Exception? inner = null, string code = "error")
        : base(message, inner) => Code = code;

    public string Code { get; }
}

/// <summary>
/// Lista komponentów jest przyjmowana tylko z ważnym podpisem: ECDSA P-256 / SHA-256, podpis DER w base64
/// nad dokładnymi bajtami pliku, sprawdzany kluczami publicznymi (PEM) zaufanymi przez aplikację.
/// </summary>
public static class ManifestSignature
{
    /// <summary>
    /// Property names are camelCase and matched case-insensitively. Enums are read as camelCase
    /// strings such as "nativeLibrary".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public static ComponentManifest LoadVerified(byte[] manifest, string signature, IReadOnlyList<string> trustedPems)
    {
        try
        {
            // The signature is trimmed so a trailing newline is accepted. Bad base64 throws
            // FormatException, which is wrapped below.
            byte[] sig = Convert.FromBase64String(signature.Trim());
            // The signature is checked over the raw bytes before any parsing, and one trusted key
            // is enough. An empty key list rejects every manifest.
            if (!trustedPems.Any(pem => Verifies(pem, manifest, sig)))
                throw new ComponentException("Podpis listy komponentów AI jest nieprawidłowy.");
            // Null comes back only for the JSON literal null. A missing required field throws
            // JsonException, which is wrapped below.
            return JsonSerializer.Deserialize<ComponentManifest>(manifest, Json)
                ?? throw new ComponentException("Lista komponentów AI jest pusta.");
        }
        catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            throw new ComponentException("Nie można odczytać listy komponentów AI: " + exception.Message, exception);
        }
    }

    private static bool Verifies(string pem, byte[] data, byte[] signature)
    {
        using ECDsa key = ECDsa.Create();
        // A PEM that cannot be imported throws, which ends the whole check with an error, and
        // later keys are not tried.
        key.ImportFromPem(pem);
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}
