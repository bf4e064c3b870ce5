/*
 * Finds the application's data and documents folders under the user's local application data and
 * documents directories, preferring the current names and using the legacy names when only those
 * exist. Pick only checks which folders exist and never creates or moves anything. Migrate renames
 * a legacy folder to the new name when the legacy folder is the only one present. Running
 * MigrateLegacyFolders first lets the root lookups return the new paths afterwards.
 */
namespace LorbeZo.Contracts;

public static class ProductFolders
{
    public const string ProductName = "Ofertify";

    // New names
    private const string AppDataName = "Ofertify.Data";
    private const string DocumentsName = "Ofertify";

    // Legacy names — moved to the new names by MigrateLegacyFolders.
    private const string LegacyAppDataName = "LorbeZo.Data";
    private const string LegacyDocumentsName = "LorbeZo";

    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet.
    /// </summary>
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
    private static string MyDocuments => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>Returns the new folder path; falls back to legacy if only legacy exists.</summary>
    public static string AppDataRoot() => Pick(LocalAppData, AppDataName, LegacyAppDataName);

    public static string DocumentsRoot() => Pick(MyDocuments, DocumentsName, LegacyDocumentsName);

    /// <summary>
    /// Always returns the legacy path, whether or not that folder exists.
    /// </summary>
    public static string LegacyDocumentsRoot() => Path.Combine(MyDocuments, LegacyDocumentsName);

    /// <summary>Call on startup to migrate folders from old to new names.</summary>
    public static void MigrateLegacyFolders()
    {
        Migrate(LocalAppData, AppDataName, LegacyAppDataName);
        Migrate(MyDocuments, DocumentsName, LegacyDocumentsName);
    }

    public static string Pick(string parent, string name, string legacyName)
    {
        var newer = Path.Combine(parent, name);
        var legacy = Path.Combine(parent, legacyName);
        if (Directory.Exists(newer)) return newer;
        if (Directory.Exists(legacy)) return legacy;
        // When neither folder exists, the new name is returned, so a fresh install uses it.
        return newer;
    }

    public static bool Migrate(string parent, string name, string legacyName)
    {
        var newer = Path.Combine(parent, name);
        var legacy = Path.Combine(parent, legacyName);
        // An existing new folder is never overwritten or merged, and there is nothing to move when
        // the legacy folder is absent.
        if (Directory.Exists(newer) || !Directory.Exists(legacy)) return false;
        try
        {
            Directory.Move(legacy, newer);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
