namespace LorbeZo.Contracts.Licensing;

/// <summary>
/// Bir imza anahtarını tarif eder: anahtar kimliği (`kid`), PEM biçiminde
/// public anahtar ve anahtarın aktif olup olmadığı.
/// </summary>
public sealed record SigningKeyDto(
    string Kid,
    string PublicKeyPem,
    bool Active);
