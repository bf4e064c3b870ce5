using LorbeZo.Contracts.App;

namespace LorbeZo.Local.Infrastructure.Licensing;

/// <summary> Snapshot stanu licencji: stan, ważność licencji i pracy offline, ostatnie udane połączenie, komunikat i funkcje. </summary>
/// <param name="KeySuffix"> Skrót klucza licencji; opcjonalny. </param>
/// <param name="Kind"> Typ licencji podany przez serwer licencji; opcjonalny. </param>
public sealed record LicenseStatus(
    LicenseState State,
    string? Email,
    DateTimeOffset? LicenseValidUntil,
    DateTimeOffset? OfflineValidUntil,
    DateTimeOffset? LastSuccessAt,
    string? Message,
    IReadOnlyList<string> Features,
    string? KeySuffix = null,
    string? Kind = null)
{
    public string DeviceName => Environment.MachineName;

    public bool CanEdit
    {
        get
        {
            LicenseState state = this.State;
            bool result;
            // Only the first three LicenseState values (0–2) allow editing. The unsigned cast
            // pushes any negative value above 2, so -1 becomes 4294967295 and yields false.
            if ((uint)state <= 2u)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }
    }
}
