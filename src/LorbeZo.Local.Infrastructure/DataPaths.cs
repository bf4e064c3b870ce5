using LorbeZo.Contracts;

namespace LorbeZo.Local.Infrastructure;

/// <summary>
/// Jedyne miejsce, które wie, gdzie leżą pliki produktu. Czysta logika,
/// oddzielona od dostępu do systemu plików.
/// </summary>
/// <param name="DocumentsRoot">Folder użytkownika „Dokumenty”.</param>
/// <param name="AppDataRoot">Folder danych roboczych aplikacji.</param>
/// <param name="ComponentsOverride">Docelowa ścieżka komponentów z ustawień; null — domyślna.</param>
public sealed record DataPaths(
    string DocumentsRoot,
    string AppDataRoot,
    string? ComponentsOverride = null)
{
    /// <summary>Oferty: Dokumenty\Oferty.</summary>
    public string OffersRoot => Path.Combine(DocumentsRoot, "Oferty");

    /// <summary>Wspólne materiały: Dokumenty\Marka.</summary>
    public string BrandRoot => Path.Combine(DocumentsRoot, "Marka");

    /// <summary>Indeks SQLite: plik roboczy w AppData.</summary>
    public string DatabaseFile => Path.Combine(AppDataRoot, "lorbezo.db");

    /// <summary>Folder komponentów: ścieżka docelowa z ustawień, inaczej AppData\components.</summary>
    public string ComponentsRoot =>
        ComponentsOverride ?? Path.Combine(AppDataRoot, "components");

    /// <summary>Folder dzienników.</summary>
    public string LogsRoot => Path.Combine(AppDataRoot, "logs");

    /// <summary>Folder kopii zapasowych.</summary>
    public string BackupsRoot => Path.Combine(AppDataRoot, "backups");

    /// <summary>Pliki pośrednie importów do katalogu.</summary>
    public string ImportsRoot => Path.Combine(AppDataRoot, "imports");

    /// <summary>Lokalny dziennik synchronizacji.</summary>
    public string SyncRoot => Path.Combine(AppDataRoot, "sync");

    /// <summary>Łańcuch połączenia SQLite z plikiem indeksu.</summary>
    public string ConnectionString => $"Data Source={DatabaseFile};Foreign Keys=True";

    public static DataPaths ForCurrentUser() => new(
        ProductFolders.DocumentsRoot(),
        ProductFolders.AppDataRoot());
}
