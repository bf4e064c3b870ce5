/*
 * Encrypts and signs sync payloads for one paired recipient, and verifies and decrypts those sent
 * to this computer. Each installation has a long-lived ECDSA signing key and an ECDH key-agreement
 * key, created on first use, stored protected in a JSON file and then cached in memory.
 * EncryptEnvelope compresses the manifest with Brotli and runs ECDH from a new ephemeral key
 * against the recipient's public key. It derives an AES-256-GCM key with HKDF, encrypts, and signs
 * the header fields plus a hash of the ciphertext. DecryptAndVerifyEnvelope checks format,
 * recipient and signature before it does any key agreement or decryption.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorbeZo.Contracts.Sync;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Sync;
using LorbeZo.Local.Infrastructure.Licensing;

namespace LorbeZo.Local.Infrastructure.Sync;

/// <summary>
/// Kryptografia koperty synchronizacji - para ECDSA P-256 (podpis) i ECDH P-256 (uzgadnianie
/// klucza) per komputer, AES-256-GCM z kluczem HKDF ograniczonym do parowania i koperty.
/// Klucze prywatne sa chronione przez <see cref="ISecretProtector"/>.
/// </summary>
public sealed class DeviceCryptoService
{
    /// <summary>
    /// Written into every header and included in the signed material; any other value is rejected
    /// on decryption.
    /// </summary>
    public const int CurrentEnvelopeFormat = 1;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the enum converter writes
    /// camelCase names and, through its true argument, also accepts integer enum values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    private readonly string _keysFilePath;
    private readonly ISecretProtector _protector;
    private readonly TimeProvider _clock;
    private readonly Lock _gate = new();
    /// <summary>
    /// Stays null until EnsureKeys first loads or creates the keys; after that the same private
    /// keys (PKCS#8) and public PEMs are returned for the life of this instance.
    /// </summary>
    private (byte[] Signing, string SigningPem, byte[] KeyAgreement, string KeyAgreementPem)? _cached;

    public DeviceCryptoService(DataPaths paths, ISecretProtector protector, TimeProvider clock)
    {
        _keysFilePath = Path.Combine(paths.SyncRoot, "device-keys.json");
        _protector = protector;
        _clock = clock;
    }

    public DevicePublicKeysDto GetPublicKeys()
    {
        var (_, signingPem, _, keyAgreementPem) = EnsureKeys();
        return new DevicePublicKeysDto(signingPem, keyAgreementPem, SasComputation.Fingerprint(signingPem, keyAgreementPem));
    }

    /// <summary>Szyfruje i podpisuje paczke danych parowania dla wskazanego odbiorcy.</summary>
    public SyncEnvelopeFile EncryptEnvelope(
        SyncPayloadManifest payload,
        Guid pairingId,
        string senderInstallationId,
        string senderDeviceName,
        DevicePlatform senderPlatform,
        string recipientInstallationId,
        DevicePublicKeysDto recipientPublicKeys,
        string? summaryHint = null)
    {
        var (signingPrivatePkcs8, _, _, _) = EnsureKeys();

        // A manifest that already carries an envelope id keeps it, so the id in the header and the
        // HKDF input matches the payload; a blank id gets a new one.
        var envelopeId = string.IsNullOrWhiteSpace(payload.EnvelopeId) ? Ids.SyncEnvelope() : payload.EnvelopeId;
        var createdAt = _clock.GetUtcNow();
        var compressed = CompressJson(payload);

        // A fresh ephemeral key per envelope, so each envelope gets its own shared secret; only
        // its public half travels, in the header.
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var ephemeralPem = ephemeral.ExportSubjectPublicKeyInfoPem();

        // No curve is given here; the curve comes from the imported PEM, and the agreement below
        // only works if the recipient's key is on the same curve as the ephemeral key (P-256).
        using var recipient = ECDiffieHellman.Create();
        recipient.ImportFromPem(recipientPublicKeys.KeyAgreementPublicKeyPem);
        var sharedSecret = ephemeral.DeriveRawSecretAgreement(recipient.PublicKey);
        // The derived key also depends on the pairing and envelope ids, so the same shared secret
        // yields different keys for different envelopes.
        var symmetricKey = DeriveSymmetricKey(sharedSecret, envelopeId, pairingId);

        // 12 random bytes per envelope as the GCM nonce, with a 16-byte tag; GCM output is the
        // same length as its input, so the ciphertext buffer matches the compressed size.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var ciphertext = new byte[compressed.Length];
        // The AAD binds the ids to the ciphertext: decrypting with a header whose ids were changed
        // fails the tag check even before the signature is considered.
        var aad = BuildAad(envelopeId, pairingId, senderInstallationId, recipientInstallationId);

        using (var aes = new AesGcm(symmetricKey, 16))
        {
            aes.Encrypt(nonce, compressed, ciphertext, tag, aad);
        }

        var ciphertextBase64 = Convert.ToBase64String(ciphertext);
        var nonceBase64 = Convert.ToBase64String(nonce);
        var tagBase64 = Convert.ToBase64String(tag);

        // The signature covers format, ids, timestamp, ephemeral key, nonce, tag and a hash of the
        // ciphertext; device name, platform and summaryHint are not part of it or of the AAD.
        var signatureMaterial = BuildSignatureMaterial(
            CurrentEnvelopeFormat,
            envelopeId,
            pairingId,
            senderInstallationId,
            recipientInstallationId,
            createdAt,
            ephemeralPem,
            nonceBase64,
            tagBase64,
            ciphertext);

        using var signingKey = ECDsa.Create();
        // The private key comes from EnsureKeys as PKCS#8 bytes and is imported fresh for each
        // envelope.
        signingKey.ImportPkcs8PrivateKey(signingPrivatePkcs8, out _);
        var signature = signingKey.SignData(signatureMaterial, HashAlgorithmName.SHA256);

        var header = new SyncEnvelopeHeader(
            CurrentEnvelopeFormat,
            envelopeId,
            pairingId,
            senderInstallationId,
            senderDeviceName,
            senderPlatform,
            recipientInstallationId,
            createdAt,
            ephemeralPem,
            nonceBase64,
            tagBase64,
            Convert.ToBase64String(signature),
            summaryHint);

        return new SyncEnvelopeFile(header, ciphertextBase64);
    }

    /// <summary>
    /// Weryfikuje podpis nadawcy i odszyfrowuje paczke danych parowania.
    /// Rzuca <see cref="CryptographicException"/> przy niewaznym podpisie lub szyfrogramie.
    /// </summary>
    public SyncPayloadManifest DecryptAndVerifyEnvelope(
        SyncEnvelopeFile envelope,
        string expectedRecipientInstallationId,
        DevicePublicKeysDto senderPublicKeys)
    {
        var header = envelope.Header;
        // Checks run cheapest first: format version, then recipient id, then Base64 decoding, then
        // the signature, and only after that key agreement and decryption.
        if (header.FormatVersion != CurrentEnvelopeFormat)
        {
            throw new CryptographicException($"Nieobsługiwana wersja formatu koperty synchronizacji ({header.FormatVersion}).");
        }

        if (!string.Equals(header.RecipientInstallationId, expectedRecipientInstallationId, StringComparison.Ordinal))
        {
            throw new CryptographicException("Koperta synchronizacji jest przeznaczona dla innego urządzenia.");
        }

        byte[] ciphertext;
        byte[] nonce;
        byte[] tag;
        byte[] signature;
        // A malformed Base64 field is rethrown as CryptographicException, so callers only need to
        // handle that one exception type for a bad envelope.
        try
        {
            ciphertext = Convert.FromBase64String(envelope.CiphertextBase64);
            nonce = Convert.FromBase64String(header.NonceBase64);
            tag = Convert.FromBase64String(header.TagBase64);
            signature = Convert.FromBase64String(header.SignatureBase64);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("Uszkodzony format danych kryptograficznych w kopercie.", ex);
        }

        // Built from the header's own values, so any change to a signed field or to the ciphertext
        // makes VerifyData return false.
        var signatureMaterial = BuildSignatureMaterial(
            header.FormatVersion,
            header.EnvelopeId,
            header.PairingId,
            header.SenderInstallationId,
            header.RecipientInstallationId,
            header.CreatedAt,
            header.EphemeralPublicKeyPem,
            header.NonceBase64,
            header.TagBase64,
            ciphertext);

        using (var senderKey = ECDsa.Create())
        {
            senderKey.ImportFromPem(senderPublicKeys.SigningPublicKeyPem);
            if (!senderKey.VerifyData(signatureMaterial, signature, HashAlgorithmName.SHA256))
            {
                throw new CryptographicException("Podpis cyfrowy nadawcy koperty jest nieprawidłowy.");
            }
        }

        // Uses this computer's key-agreement private key with the sender's ephemeral public key
        // from the header, which mirrors the sender's ephemeral-private with recipient-public
        // agreement.
        var (_, _, keyAgreementPrivatePkcs8, _) = EnsureKeys();
        using var recipientKey = ECDiffieHellman.Create();
        recipientKey.ImportPkcs8PrivateKey(keyAgreementPrivatePkcs8, out _);
        using var ephemeralPublicKey = ECDiffieHellman.Create();
        ephemeralPublicKey.ImportFromPem(header.EphemeralPublicKeyPem);
        var sharedSecret = recipientKey.DeriveRawSecretAgreement(ephemeralPublicKey.PublicKey);
        var symmetricKey = DeriveSymmetricKey(sharedSecret, header.EnvelopeId, header.PairingId);

        var compressed = new byte[ciphertext.Length];
        var aad = BuildAad(header.EnvelopeId, header.PairingId, header.SenderInstallationId, header.RecipientInstallationId);
        using (var aes = new AesGcm(symmetricKey, 16))
        {
            // AesGcm.Decrypt throws a CryptographicException-derived exception if the tag, nonce,
            // AAD or key does not match, so no plaintext is returned from a failed check.
            aes.Decrypt(nonce, ciphertext, tag, compressed, aad);
        }

        return DecompressJson<SyncPayloadManifest>(compressed);
    }

    /// <summary>
    /// Runs under _gate so concurrent first calls load or create the key pair only once; later
    /// calls return the cached tuple.
    /// </summary>
    private (byte[] Signing, string SigningPem, byte[] KeyAgreement, string KeyAgreementPem) EnsureKeys()
    {
        lock (_gate)
        {
            if (_cached is { } cached)
            {
                return cached;
            }

            // If the file is missing, unreadable as JSON or Base64, fails a cryptographic step, or
            // either Unprotect returns null, control falls through and a new key pair is generated
            // and written over it.
            if (File.Exists(_keysFilePath))
            {
                try
                {
                    var loaded = JsonSerializer.Deserialize<StoredDeviceKeyPair>(File.ReadAllText(_keysFilePath), Json);
                    if (loaded is not null)
                    {
                        var signingPrivate = _protector.Unprotect(loaded.SigningPrivateKeyProtected);
                        var keyAgreementPrivate = _protector.Unprotect(loaded.KeyAgreementPrivateKeyProtected);
                        if (signingPrivate is not null && keyAgreementPrivate is not null)
                        {
                            // The protected values are Base64 text of the PKCS#8 bytes, so they
                            // are decoded back to bytes after unprotecting.
                            var restored = (Convert.FromBase64String(signingPrivate), loaded.SigningPublicKeyPem,
                                Convert.FromBase64String(keyAgreementPrivate), loaded.KeyAgreementPublicKeyPem);
                            _cached = restored;
                            return restored;
                        }
                    }
                }
                catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException)
                {
                }
            }

            // Both keys are P-256; only the private parts are passed through the protector, while
            // the public PEMs are stored as plain text.
            using var signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var keyAgreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var signingPrivatePkcs8 = signing.ExportPkcs8PrivateKey();
            var signingPem = signing.ExportSubjectPublicKeyInfoPem();
            var keyAgreementPrivatePkcs8 = keyAgreement.ExportPkcs8PrivateKey();
            var keyAgreementPem = keyAgreement.ExportSubjectPublicKeyInfoPem();

            var stored = new StoredDeviceKeyPair(
                _protector.Protect(Convert.ToBase64String(signingPrivatePkcs8)),
                signingPem,
                _protector.Protect(Convert.ToBase64String(keyAgreementPrivatePkcs8)),
                keyAgreementPem);

            Directory.CreateDirectory(Path.GetDirectoryName(_keysFilePath)!);
            // The JSON is written to a .tmp file and then moved over the real path with overwrite,
            // so the keys file is replaced in one step rather than written in place.
            var tempPath = _keysFilePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(stored, Json), new UTF8Encoding(false));
            File.Move(tempPath, _keysFilePath, true);

            var pair = (signingPrivatePkcs8, signingPem, keyAgreementPrivatePkcs8, keyAgreementPem);
            _cached = pair;
            return pair;
        }
    }

    private static byte[] DeriveSymmetricKey(byte[] sharedSecret, string envelopeId, Guid pairingId)
    {
        // With pairing id formatted as N (32 hex digits, no dashes) and an envelope id E, this
        // string is "<32 hex>:E".
        var info = Encoding.UTF8.GetBytes($"{pairingId:N}:{envelopeId}");
        // In HKDF.DeriveKey the fourth argument is the salt and the fifth the info, so here the
        // pairing/envelope string is the salt and the constant label is the info; the output is 32
        // bytes for AES-256.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, info, "LorbeZo.Sync.Envelope.AES256GCM.v1"u8.ToArray());
    }

    /// <summary>
    /// The pairing id uses the D (dashed) format here, unlike the N format in the HKDF input;
    /// sender and recipient must both build this string identically.
    /// </summary>
    private static byte[] BuildAad(string envelopeId, Guid pairingId, string senderId, string recipientId) =>
        Encoding.UTF8.GetBytes($"v1|{envelopeId}|{pairingId:D}|{senderId}|{recipientId}");

    private static byte[] BuildSignatureMaterial(
        int formatVersion,
        string envelopeId,
        Guid pairingId,
        string senderId,
        string recipientId,
        DateTimeOffset createdAt,
        string ephemeralPublicPem,
        string nonceBase64,
        string tagBase64,
        byte[] ciphertext)
    {
        // Only a lowercase hex SHA-256 of the ciphertext goes into the material, keeping the
        // signed string short whatever the payload size.
        var ciphertextHash = Convert.ToHexStringLower(SHA256.HashData(ciphertext));
        var material = string.Join(
            '|',
            formatVersion,
            envelopeId,
            pairingId.ToString("D"),
            senderId,
            recipientId,
            createdAt.ToUnixTimeMilliseconds(),
            SasComputation.NormalizePem(ephemeralPublicPem),
            nonceBase64,
            tagBase64,
            ciphertextHash);
        // CreatedAt enters as Unix milliseconds, so sub-millisecond precision in the header does
        // not affect verification.
        return Encoding.UTF8.GetBytes(material);
    }

    private static byte[] CompressJson<T>(T value)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the BrotliStream is disposed; the dispose
        // at the end of this block flushes the final compressed block before ToArray reads it.
        using (var brotli = new BrotliStream(output, CompressionLevel.Fastest, leaveOpen: true))
        {
            JsonSerializer.Serialize(brotli, value, Json);
        }

        return output.ToArray();
    }

    private static T DecompressJson<T>(byte[] compressed)
    {
        using var input = new MemoryStream(compressed);
        using var brotli = new BrotliStream(input, CompressionMode.Decompress);
        // A payload that decodes to JSON null is rejected with CryptographicException instead of
        // returning null.
        return JsonSerializer.Deserialize<T>(brotli, Json) ??
               throw new CryptographicException("Pusta zawartość odszyfrowanej koperty.");
    }
}
