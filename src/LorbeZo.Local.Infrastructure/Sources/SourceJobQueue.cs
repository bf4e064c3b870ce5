using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Infrastructure.Storage;
using System.Collections.Concurrent;
using System.Text.Json;

namespace LorbeZo.Local.Infrastructure.Sources;

/// <summary>
/// Trwała kolejka zadań odczytu źródeł, obsługiwanych po jednym. Zadania przerwane
/// zamknięciem aplikacji są po ponownym uruchomieniu wznawiane, a nie gubione.
/// </summary>
public sealed class SourceJobQueue(DataPaths paths, TimeProvider clock)
{
    /// <summary>Ile ukończonych zadań zostawiamy w pliku kolejki.</summary>
    public const int KeepDone = 200;

    private DataPaths paths = paths;
    private TimeProvider clock = clock;
    private readonly SemaphoreSlim gate = new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Oczekiwane zadania jako semafor. Worker <b>czeka</b> zamiast odpytywać plik
    /// w pętli; licznik nie gubi zadań dodanych w chwili, gdy worker jest zajęty.
    /// </summary>
    private readonly SemaphoreSlim signal = new(initialCount: 0, maxCount: int.MaxValue);

    /// <summary>
    /// Tokeny anulujące zadania <b>aktualnie wykonywane</b>, indeksowane po identyfikatorze
    /// zadania. Usunięcie z kolejki zadania oczekującego nie wystarcza, bo konwersja
    /// dokumentu może iść długo – jej przerwanie pozwala ruszyć następnemu zadaniu.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> running =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Rejestruje token anulowania wykonania tego zadania i zwraca go.
    /// </summary>
    public CancellationTokenSource Track(string jobId, CancellationToken stopping)
    {
        // Linked to the stopping token so shutting the host down also cancels the running job;
        // Untrack disposes this source.
        var token = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        running[jobId] = token;
        return token;
    }

    /// <summary>Wyrejestrowuje zadanie po zakończeniu (sukces, błąd lub anulowanie).</summary>
    public void Untrack(string jobId)
    {
        // Only the call that actually removes the entry disposes it, so a second Untrack for the
        // same id does nothing.
        if (running.TryRemove(jobId, out var token)) token.Dispose();
    }

    /// <summary>
    /// Anuluje <b>aktualne</b> wykonanie zadania (jeżeli jest właśnie uruchomione).
    /// </summary>
    public void CancelRunning(string jobId)
    {
        // A job that is not running, or has already been untracked, has nothing to cancel.
        if (!running.TryGetValue(jobId, out var token)) return;
        // Untrack can dispose the source between the lookup and Cancel; that race is absorbed
        // here.
        try
        {
            token.Cancel();
        }
        catch (ObjectDisposedException) { }
    }

    private string FilePath => Path.Combine(paths.AppDataRoot, "sources", "jobs.json");

    /// <summary><paramref name="ocrFrom"/>: od której strony posiłkować się OCR.</summary>
    public async Task<SourceJob> EnqueueAsync(string offerId, string materialId, int version,
        CancellationToken cancellationToken, bool force = false, bool acceptReading = false,
        int ocrFrom = 1)
    {
        var enqueued = await ChangeAsync(jobs =>
        {
            var now = clock.GetUtcNow().UtcDateTime;
            // Nowe zadanie zastępuje poprzednie dla tego materiału (retry po błędzie).
            jobs.RemoveAll(j => j.OfferId == offerId && j.MaterialId == materialId);
            // OcrFrom is clamped to at least 1, so 0 or -3 become page 1.
            var job = new SourceJob
            {
                Id = Ids.New("job"),
                OfferId = offerId,
                MaterialId = materialId,
                Version = version,
                Force = force,
                AcceptReading = acceptReading,
                OcrFrom = Math.Max(1, ocrFrom),
                CreatedAt = now,
                UpdatedAt = now,
            };
            jobs.Add(job);
            return job;
        }, cancellationToken);

        // Powiadamiam dopiero po zapisaniu na dysk – worker zastaje
        // już zatwierdzony plik, nie jego starszą wersję.
        signal.Release();
        return enqueued;
    }

    public async Task<SourceJob?> FindAsync(string jobId, CancellationToken cancellationToken)
    {
        // The snapshot is a copy taken under the lock, so filtering it cannot race with
        // ChangeAsync.
        var jobs = await SnapshotAsync(cancellationToken);
        return jobs.FirstOrDefault(j => j.Id == jobId);
    }

    public async Task<IReadOnlyList<SourceJob>> ForOfferAsync(string offerId,
        CancellationToken cancellationToken)
    {
        var jobs = await SnapshotAsync(cancellationToken);
        return jobs.Where(j => j.OfferId == offerId).ToList();
    }

    public async Task<SourceJob?> NextAsync(CancellationToken cancellationToken)
    {
        var jobs = await SnapshotAsync(cancellationToken);
        // Oldest queued job first; jobs in any other state are never picked.
        return jobs.Where(j => j.State == SourceJobState.Queued)
            .OrderBy(j => j.CreatedAt)
            .FirstOrDefault();
    }

    public Task<SourceJob?> UpdateAsync(string jobId,
        Func<SourceJob, SourceJob> change, CancellationToken cancellationToken)
    {
        return ChangeAsync(jobs =>
        {
            var index = jobs.FindIndex(j => j.Id == jobId);
            // An unknown id changes nothing, but ChangeAsync still rewrites the file.
            if (index < 0) return null;
            // UpdatedAt always comes from the clock, overriding whatever change set.
            jobs[index] = change(jobs[index])
                with { UpdatedAt = clock.GetUtcNow().UtcDateTime };
            return jobs[index];
        }, cancellationToken);
    }

    /// <summary>
    /// Zadania przerwane przez zamknięcie aplikacji (<c>Reading</c>, <c>Analyzing</c>)
    /// wracają do kolejki. Stare ukończone zadania są przycinane, żeby plik
    /// nie rósł bez końca.
    /// </summary>
    public async Task<int> ResumeInterruptedAsync(CancellationToken cancellationToken)
    {
        var resumed = await ChangeAsync(jobs =>
        {
            var resumed = 0;
            for (var i = 0; i < jobs.Count; i++)
            {
                if (jobs[i].State is SourceJobState.Reading or SourceJobState.Analyzing)
                {
                    jobs[i] = jobs[i] with
                    {
                        State = SourceJobState.Queued,
                        Detail = "Wznowione po ponownym uruchomieniu",
                        UpdatedAt = clock.GetUtcNow().UtcDateTime,
                    };
                    resumed++;
                }
            }

            // Only Done jobs are pruned, keeping the KeepDone most recently updated; with 250 done
            // jobs the 50 oldest go.
            var pruned = jobs.Where(j => j.State == SourceJobState.Done)
                .OrderByDescending(j => j.UpdatedAt)
                .Skip(KeepDone)
                .ToHashSet();
            // SourceJob is a record, so the set matches by value, not by reference.
            jobs.RemoveAll(j => pruned.Contains(j));
            return resumed;
        }, cancellationToken);

        // One release per resumed job keeps the semaphore count equal to the jobs waiting to run.
        if (resumed > 0) signal.Release(resumed);
        return resumed;
    }

    /// <summary>
    /// Czeka na nowe zadanie albo do upłynięcia <paramref name="timeout"/>.
    /// Zwraca <c>true</c>, gdy zadanie pojawiło się; <c>false</c>, gdy upłynął czas.
    /// </summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => signal.WaitAsync(timeout, cancellationToken);

    private async Task<IReadOnlyList<SourceJob>> SnapshotAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Copy, because the cached list itself is mutated by ChangeAsync under the lock.
            return (await LoadAsync(cancellationToken)).ToList();
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<T> ChangeAsync<T>(Func<List<SourceJob>, T> change,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // change works on the cached instance, and the whole file is rewritten on every call.
            var jobs = await LoadAsync(cancellationToken);
            var result = change(jobs);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Not cancellable: once the list has changed in memory, the write must finish so the
            // disk matches it.
            await AtomicFile.WriteAllTextAsync(FilePath,
                JsonSerializer.Serialize(jobs, SourceStore.Json), CancellationToken.None);
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Jedna instancja listy na czas życia procesu.</summary>
    private List<SourceJob>? jobs;

    /// <summary>
    /// Wczytuje listę zadań z dysku przy pierwszym użyciu i dalej zwraca tę samą,
    /// wspólną instancję. Wołane wyłącznie pod zamkiem.
    /// </summary>
    private async Task<List<SourceJob>> LoadAsync(CancellationToken cancellationToken)
    {
        // After the first load the disk is never read again, so edits made to the file outside
        // this instance are not seen.
        if (jobs is not null) return jobs;
        var loaded = await SourceStore.LoadAsync<List<SourceJob>>(FilePath, cancellationToken);
        // A missing file starts an empty queue.
        jobs = loaded ?? [];
        return jobs;
    }
}
