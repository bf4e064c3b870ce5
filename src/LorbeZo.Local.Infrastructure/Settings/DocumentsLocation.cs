/*
 * Moves the documents root to a new absolute folder. It validates the target, probes write access,
 * copies every file from the current root, and only then saves the new root in settings, so any
 * earlier failure leaves the current root in use. The source is never deleted. A target that
 * already holds an "Oferty" folder is adopted as-is, without copying. Choosing the per-user
 * default location stores null instead of a path.
 */
namespace LorbeZo.Local.Infrastructure.Settings;

// Moving the documents folder for real: copy first, switch second. After the copy the source is still
// intact. Refusing a non-empty target is deliberate: merging two libraries would silently overwrite offers.
public sealed class DocumentsLocation(DataPaths paths, AppSettingsStore settings)
{
    public string Current => paths.DocumentsRoot;
    public string Default => DataPaths.ForCurrentUser().DocumentsRoot;

    public DocumentsMove MoveTo(string? target)
    {
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target))
            throw new DocumentsLocationException("Wybierz folder na dysku (pełna ścieżka).");

        // Trimming the trailing separator lets "D:\Docs\" and "D:\Docs" compare equal in the
        // case-insensitive check below.
        var destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Current));
        if (string.Equals(destination, source, StringComparison.OrdinalIgnoreCase))
            throw new DocumentsLocationException("To jest obecny folder dokumentów.");
        // Example: with source C:\A, the destination C:\A\B matches the prefix "C:\A\" and is
        // rejected, while C:\AB is allowed.
        if (IsInside(destination, source) || IsInside(source, destination))
            throw new DocumentsLocationException(
                "Nowy folder nie może leżeć wewnątrz obecnego (ani odwrotnie).");

        // Writable check up front, so a read-only target fails before we start copying.
        try
        {
            Directory.CreateDirectory(destination);
            // A Guid in the probe name avoids clashing with an existing file. The directory
            // created above stays even if later checks reject the target.
            var probe = Path.Combine(destination, $".lorbezo-zapis-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new DocumentsLocationException(
                "Nie można zapisywać w tym folderze. Wybierz inny.");
        }

        // An existing "Oferty" subfolder marks the target as a library. Such a target skips the
        // non-empty check and the copy.
        var alreadyLibrary = Directory.Exists(Path.Combine(destination, "Oferty"));
        if (!alreadyLibrary && Directory.EnumerateFileSystemEntries(destination).Any())
            throw new DocumentsLocationException(
                "Folder nie jest pusty. Wybierz pusty folder albo folder z danymi LorbeZo.");

        // Stays 0 when a library is adopted or the source folder does not exist.
        var copied = 0;
        if (!alreadyLibrary && Directory.Exists(source))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(source, file);
                    var dest = Path.Combine(destination, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(file, dest);
                    copied++;
                }
            }
            catch
            {
                // The target was empty: a partial copy is removed, so a retry is not taken for a library.
                foreach (var entry in new DirectoryInfo(destination).EnumerateFileSystemInfos())
                {
                    if (entry is DirectoryInfo folder) folder.Delete(recursive: true);
                    else entry.Delete();
                }
                // The original exception propagates and settings are left unchanged.
                throw;
            }
        }

        // The default root is compared the same way as the destination. A match stores null, so
        // the setting keeps following the per-user default.
        var isDefault = string.Equals(destination,
            Path.GetFullPath(Default).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
        settings.Update(s => s with { DocumentsRoot = isDefault ? null : destination });

        return new DocumentsMove(destination, copied, alreadyLibrary);
    }

    /// <summary>
    /// Appending the separator forces the match to end on a whole folder name, not on a shared
    /// prefix of one.
    /// </summary>
    private static bool IsInside(string path, string folder) =>
        path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
