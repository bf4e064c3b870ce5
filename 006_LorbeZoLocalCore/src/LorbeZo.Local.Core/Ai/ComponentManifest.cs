using System.Diagnostics.CodeAnalysis;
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
