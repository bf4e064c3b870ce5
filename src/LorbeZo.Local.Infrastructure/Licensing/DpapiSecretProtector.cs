using System.Security.Cryptography;
using System.Text;

namespace LorbeZo.Local.Infrastructure.Licensing;

/// <summary>
/// Windows DPAPI: protected with the current user's Data Protection key, so the blob is
/// useless off this machine and under another account.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    // Keeps a blob written by an unrelated process from unprotecting here.
    private static readonly byte[] Entropy = "LorbeZo.License.v1"u8.ToArray();

    public string Protect(string secret)
    {
        // Writing must fail loudly off Windows, since no credential could be stored; reading just
        // reports nothing.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Poświadczenie urządzenia wymaga Windows (DPAPI).");
        }
        return Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser));
    }

    public string? Unprotect(string protectedSecret)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedSecret), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Bad Base64 and blobs from another user, machine or entropy all read as null instead
            // of throwing.
            return null;
        }
    }

}
