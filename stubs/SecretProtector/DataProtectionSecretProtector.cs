// Stand-in for Windows DPAPI (DpapiSecretProtector, System.Security.Cryptography.ProtectedData), which exists
// only on Windows. Off Windows the licence credential is protected with ASP.NET Core Data Protection instead,
// its key ring kept under AppData\keys. Compiled into the local API (004) and registered by LocalApi when
// !OperatingSystem.IsWindows().
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace LorbeZo.Local.Infrastructure.Licensing;

public sealed class DataProtectionSecretProtector : ISecretProtector
{
    private readonly IDataProtector _protector;

    public DataProtectionSecretProtector(string appDataRoot)
    {
        _protector = DataProtectionProvider
            .Create(new DirectoryInfo(Path.Combine(appDataRoot, "keys")))
            // Keeps a blob written for another purpose from unprotecting here (as DPAPI's entropy).
            .CreateProtector("LorbeZo.License.v1");
    }

    public string Protect(string secret) => _protector.Protect(secret);

    public string? Unprotect(string protectedSecret)
    {
        try
        {
            return _protector.Unprotect(protectedSecret);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
