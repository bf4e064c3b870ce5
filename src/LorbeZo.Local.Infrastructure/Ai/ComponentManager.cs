using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Infrastructure.Sources;

namespace LorbeZo.Local.Infrastructure.Ai;

/// <summary>
/// The components fitted under <see cref="DataPaths.ComponentsRoot"/>: the engine unpacked to engines/{id}/,
/// a model as models/{file}, other kinds as {kind}/{id}/{file}. A download goes to downloads/{id}-{version}.part
/// (resumed with a Range request), is checked against the manifest's SHA-256 and then put in place with a
/// receipt ({install}.sha256, one "hash path" line per file). A receipt means installed, files without one
/// unverified, a failed verification corrupted.
/// </summary>
public sealed class ComponentManager(DataPaths paths, HttpClient http)
{
    private readonly ConcurrentDictionary<string, long> _running = new(StringComparer.Ordinal);

    public string InstallPath(ComponentEntry entry) => entry.Kind switch
    {
        ComponentKind.Engine => Path.Combine(paths.ComponentsRoot, "engines", entry.Id),
        ComponentKind.Model => Path.Combine(paths.ComponentsRoot, "models", entry.FileName),
        ComponentKind.OcrData => Path.Combine(paths.ComponentsRoot, "ocr", entry.Id, entry.FileName),
        _ => Path.Combine(paths.ComponentsRoot, "native", entry.Id, entry.FileName),
    };

    private string PartPath(ComponentEntry entry) => Path.Combine(paths.ComponentsRoot, "downloads", $"{entry.Id}-{entry.Version}.part");

    private string ReceiptPath(ComponentEntry entry) => InstallPath(entry) + ".sha256";

    private string CorruptedPath(ComponentEntry entry) => InstallPath(entry) + ".corrupted";

    public ComponentStatus Status(ComponentEntry entry)
    {
        if (_running.TryGetValue(entry.Id, out long bytes)) return new(entry, ComponentState.Downloading, bytes, null);
        string install = InstallPath(entry);
        if (File.Exists(CorruptedPath(entry))) return new(entry, ComponentState.Corrupted, 0, "Pliki komponentu są uszkodzone — pobierz go ponownie.");
        if (File.Exists(ReceiptPath(entry))) return new(entry, ComponentState.Installed, entry.Size, null);
        if (File.Exists(install) || Directory.Exists(install)) return new(entry, ComponentState.Unverified, 0, null);
        FileInfo part = new(PartPath(entry));
        return part.Exists ? new(entry, ComponentState.Paused, part.Length, null) : new(entry, ComponentState.NotInstalled, 0, null);
    }

    /// <summary>Downloads (or resumes) the component and puts it in place; a second call for a running one returns at once.</summary>
    public async Task DownloadAsync(ComponentEntry entry, CancellationToken cancellationToken = default)
    {
        if (!_running.TryAdd(entry.Id, 0)) return;
        try
        {
            string part = PartPath(entry);
            Directory.CreateDirectory(Path.GetDirectoryName(part)!);
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (entry.Size > 0 && new DriveInfo(Path.GetPathRoot(Path.GetFullPath(part))!).AvailableFreeSpace < (entry.Size - have) * (entry.Kind == ComponentKind.Engine ? 2 : 1))
                throw new ComponentException("Za mało miejsca na dysku, by pobrać komponent " + entry.Id + ".", null, ComponentException.NoSpace);

            if (entry.Size <= 0 || have < entry.Size)
            {
                try
                {
                    using HttpRequestMessage request = new(HttpMethod.Get, entry.Url);
                    if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
                    using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    response.EnsureSuccessStatusCode();
                    // A server that ignores the range sends the whole file again (200, not 206).
                    bool resume = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                    await using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using FileStream file = new(part, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
                    have = resume ? have : 0;
                    byte[] buffer = new byte[81920];
                    for (int read; (read = await body.ReadAsync(buffer, cancellationToken)) > 0;)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        have += read;
                        _running[entry.Id] = have;
                    }
                }
                catch (Exception exception) when (exception is HttpRequestException or NotSupportedException or InvalidOperationException)
                {
                    throw new ComponentException("Nie udało się pobrać komponentu " + entry.Id + ": " + exception.Message, exception, ComponentException.Network);
                }
            }

            if (!string.Equals(await SourceStore.Sha256Async(part, cancellationToken), entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new ComponentException("Pobrany plik komponentu " + entry.Id + " ma złą sumę kontrolną.", null, "checksum");
            }
            await InstallAsync(entry, part, cancellationToken);
        }
        finally { _running.TryRemove(entry.Id, out _); }
    }

    /// <summary>Hashes the fitted files again against the receipt (a file never verified: against the manifest).</summary>
    public async Task<ComponentStatus> VerifyAsync(ComponentEntry entry, CancellationToken cancellationToken)
    {
        string install = InstallPath(entry), receipt = ReceiptPath(entry), corrupted = CorruptedPath(entry);
        string? recorded = File.Exists(receipt) ? receipt : File.Exists(corrupted) ? corrupted : null;
        if (recorded is null && !File.Exists(install) && !Directory.Exists(install)) return Status(entry);
        string[] lines = recorded is not null ? await File.ReadAllLinesAsync(recorded, cancellationToken)
            : Directory.Exists(install) ? [] : [$"{entry.Sha256} {Path.GetFileName(install)}"];
        string root = Directory.Exists(install) ? install : Path.GetDirectoryName(install)!;
        bool intact = lines.Length > 0;
        foreach (string line in lines.Where(l => l.Length > 0))
        {
            string[] pair = line.Split(' ', 2);
            string file = Path.Combine(root, pair[1]);
            intact &= File.Exists(file) && string.Equals(await SourceStore.Sha256Async(file, cancellationToken), pair[0], StringComparison.OrdinalIgnoreCase);
        }
        await File.WriteAllLinesAsync(intact ? receipt : corrupted, lines, cancellationToken);
        File.Delete(intact ? corrupted : receipt);
        return Status(entry);
    }

    private async Task InstallAsync(ComponentEntry entry, string part, CancellationToken cancellationToken)
    {
        string install = InstallPath(entry);
        Directory.CreateDirectory(Path.GetDirectoryName(install)!);
        File.Delete(ReceiptPath(entry));
        File.Delete(CorruptedPath(entry));
        List<string> receipt = [];
        if (entry.Kind == ComponentKind.Engine)
        {
            if (Directory.Exists(install)) Directory.Delete(install, recursive: true);
            try { ZipFile.ExtractToDirectory(part, install); }
            catch (InvalidDataException exception)
            {
                throw new ComponentException("Archiwum komponentu " + entry.Id + " jest uszkodzone.", exception);
            }
            foreach (string file in Directory.EnumerateFiles(install, "*", SearchOption.AllDirectories))
                receipt.Add($"{await SourceStore.Sha256Async(file, cancellationToken)} {Path.GetRelativePath(install, file)}");
            File.Delete(part);
        }
        else
        {
            File.Move(part, install, overwrite: true);
            receipt.Add($"{entry.Sha256.ToLowerInvariant()} {Path.GetFileName(install)}");
        }
        await File.WriteAllLinesAsync(ReceiptPath(entry), receipt, cancellationToken);
    }
}
