namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Informacje o opakowaniu produktu.
/// </summary>
public sealed record PackagingDto(
    string PackageUnit,
    string ContentPerPackage,
    string ContentUnit,
    bool RoundUpToPackages);

/// <summary>
/// Parametr techniczny produktu.
/// </summary>
public sealed record ProductParameterDto(
    string Name,
    string Value,
    string Unit);

/// <summary>
/// Hinty dla AI służące do proponowania produktu.
/// </summary>
public sealed record AiHintsDto(
    string WhenToPropose,
    string WhenNotToPropose,
    string RequiredCustomerData,
    string Excludes,
    string RequiredWith,
    string InternalNotes);
