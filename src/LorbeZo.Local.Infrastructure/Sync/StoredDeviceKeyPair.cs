/*
 * Holds a device's signing and key-agreement key pairs as four strings: protected private keys and
 * PEM public keys.
 */
using System.Security.Cryptography;
using LorbeZo.Local.Core.Sync;

namespace LorbeZo.Local.Infrastructure.Sync;

public sealed record StoredDeviceKeyPair(
    string SigningPrivateKeyProtected,
    string SigningPublicKeyPem,
    string KeyAgreementPrivateKeyProtected,
    string KeyAgreementPublicKeyPem);
