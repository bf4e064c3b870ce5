namespace LorbeZo.Local.Infrastructure.Licensing;

/// <summary> Opcje klienta licencji (sekcja „License”). <see cref="TrustedKeys"/> — zaufane klucze podpisu serwera (identyfikator klucza → klucz publiczny). </summary>
public sealed class LicenseOptions
{
    public const string Section = "License";

    public LicenseMode Mode { get; set; }

    public string ServerUrl { get; set; }

    /// <summary>
    /// Starts empty rather than null, so a missing configuration entry yields no keys.
    /// </summary>
    public Dictionary<string, string> TrustedKeys { get; set; } = new Dictionary<string, string>();
}
