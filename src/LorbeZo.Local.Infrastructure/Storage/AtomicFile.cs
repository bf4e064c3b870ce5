using System.Security.Cryptography;
using System.Text;

namespace LorbeZo.Local.Infrastructure.Storage;

/// <summary>
/// Atomowe zapisywanie plików: temp w tym samym katalogu
/// → flush → <c>replace</c> albo rename. Wyprowadza hash treści.
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// Pliki robocze o nazwach <c>&lt;plik&gt;.tmp-</c> żyją w katalogu docelowym.
    /// Kod listujący foldery powinien je pomijać.
    /// </summary>
    public const string TempMarker = ".tmp-";

    /// <summary>
    /// No BOM, so the bytes written equal the bytes hashed by Sha256.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Uses the same encoding as the write, so this equals the SHA-256 of the file's bytes.
    /// </summary>
    public static string Sha256(string content) =>
        Convert.ToHexStringLower(SHA256.HashData(Utf8NoBom.GetBytes(content)));

    /// <summary>Punkt wstrzyknięcia awarii — tylko do testów odporności na upadek procesu.</summary>
    internal static Func<string, Task>? BeforeCommitForTests { get; set; }

    public static async Task WriteAllTextAsync(string path, string content, CancellationToken cancellationToken)
    {
        // GetFullPath makes a bare file name still yield a directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);

        // Same directory so the swap is a rename on one volume; the GUID keeps concurrent writers
        // apart, and CreateNew refuses to reuse an existing name.
        var temp = Path.Combine(directory, $"{Path.GetFileName(path)}{TempMarker}{Guid.NewGuid():N}");
        try
        {
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, bufferSize: 4096, FileOptions.WriteThrough))
            {
                await stream.WriteAsync(Utf8NoBom.GetBytes(content), cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // FlushAsync only empties the .NET buffer; flushToDisk asks the OS to persist the
                // data before the swap.
                stream.Flush(flushToDisk: true);
            }

            if (BeforeCommitForTests is not null)
            {
                await BeforeCommitForTests(temp);
            }

            if (File.Exists(path))
            {
                // File.Replace requires an existing destination, hence the two branches.
                File.Replace(temp, path, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temp, path);
            }
        }
        finally
        {
            // Sprzątanie temp po rename/niepowodzeniu.
            if (File.Exists(temp))
            {
                // After a successful swap the temp file no longer exists; it only remains when a
                // step failed.
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Usuwa osierocone pliki robocze <c>&lt;plik&gt;.tmp-&lt;guid&gt;</c>:
    /// skutek awarii procesu między zapisem temp a swapem — sprzątanie
    /// zależy od procesu, więc start usuwa je jawnie. Zwraca liczbę usuniętych.
    /// </summary>
    public static int CleanupStaleTempFiles(string directory)
    {
        // A missing directory counts as nothing removed.
        if (!Directory.Exists(directory))
        {
            return 0;
        }

        var removed = 0;
        // Recursive and matches ".tmp-" anywhere in a name, including temp files of writes still
        // in progress, so run it before any writes begin.
        foreach (var temp in Directory.EnumerateFiles(directory, $"*{TempMarker}*", SearchOption.AllDirectories))
        {
            File.Delete(temp);
            removed++;
        }

        return removed;
    }
}
