using LorbeZo.Contracts;

namespace LorbeZo.Local.Infrastructure;

/// <summary>
/// Единственная точка, которая знает, где лежат файлы продукта. Чистая логика,
/// отделённая от доступа к файловой системе.
/// </summary>
/// <param name="DocumentsRoot">Пользовательская папка «Документы».</param>
/// <param name="AppDataRoot">Папка служебных данных приложения.</param>
/// <param name="ComponentsOverride">Целевой путь компонентов, заданный настройкой; null — по умолчанию.</param>
public sealed record DataPaths(
    string DocumentsRoot,
    string AppDataRoot,
    string? ComponentsOverride = null)
{
    /// <summary>Оферты: Документы\Oferty.</summary>
    public string OffersRoot => Path.Combine(DocumentsRoot, "Oferty");

    /// <summary>Общие материалы: Документы\Marka.</summary>
    public string BrandRoot => Path.Combine(DocumentsRoot, "Marka");

    /// <summary>SQLite-индекс: служебный файл в AppData.</summary>
    public string DatabaseFile => Path.Combine(AppDataRoot, "lorbezo.db");

    /// <summary>Папка компонентов: целевой путь из настроек, иначе AppData\components.</summary>
    public string ComponentsRoot =>
        ComponentsOverride ?? Path.Combine(AppDataRoot, "components");

    /// <summary>Папка журналов.</summary>
    public string LogsRoot => Path.Combine(AppDataRoot, "logs");

    /// <summary>Папка резервных копий.</summary>
    public string BackupsRoot => Path.Combine(AppDataRoot, "backups");

    /// <summary>Промежуточные файлы входящих очередей каталога.</summary>
    public string ImportsRoot => Path.Combine(AppDataRoot, "imports");

    /// <summary>Локальный журнал синхронизации.</summary>
    public string SyncRoot => Path.Combine(AppDataRoot, "sync");

    /// <summary>Строка подключения SQLite к файлу индекса.</summary>
    public string ConnectionString => $"Data Source={DatabaseFile};Foreign Keys=True";

    public static DataPaths ForCurrentUser() => new(
        ProductFolders.DocumentsRoot(),
        ProductFolders.AppDataRoot());
}
