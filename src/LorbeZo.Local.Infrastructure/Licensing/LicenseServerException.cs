using System.Net.Http.Json;
using LorbeZo.Contracts.Licensing;
using LorbeZo.Contracts.Sync;

namespace LorbeZo.Local.Infrastructure.Licensing;

/// <summary>
/// Wyjątek z kodem błędu serwera licencji albo połączenia.
/// </summary>
public sealed class LicenseServerException : Exception
{
    /// <summary>
    /// Code covers both server and connection failures, and reachedServer tells them apart, as with
    /// "network" and false.
    /// </summary>
    public LicenseServerException(string code, string message, bool reachedServer) : base(message)
    {
        Code = code;
        ReachedServer = reachedServer;
    }

    public string Code { get; }

    /// <summary>true, gdy serwer odpowiedział; false — błąd sieci/połączenia.</summary>
    public bool ReachedServer { get; }
}
