/*
 * Produces offer numbers from a configurable pattern and keeps the numbering settings, per-period
 * counters and issued numbers in the database. The four public methods all delegate to
 * ExecuteAsync and differ only in whether input is supplied and whether the settings or counter
 * are written. Each call reads the settings and the counter for the period derived from the date.
 * It then skips any candidate already present among existing or issued numbers, and either returns
 * the result as a preview or persists it in one transaction.
 */
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Infrastructure.Data;

/// <summary>
/// Generator numerów ofert wg konfigurowalnego wzoru (domyślnie OF/{RRRR}/{NNN}).
/// Okresy numeracji wg daty oferty: rocznie, miesięcznie lub bez resetu.
/// Licznik w tabeli NumberSequences aktualizowany w transakcji.
/// </summary>
public sealed class OfferNumberGenerator : IOfferNumberGenerator
{
    public const string Prefix = "OF";
    private readonly IDbContextFactory<LorbeZoDbContext> factory;
    /// <summary>
    /// Lets only one ExecuteAsync run at a time within this instance, so two reservations here
    /// cannot read the same counter value.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public OfferNumberGenerator(IDbContextFactory<LorbeZoDbContext> factory)
    {
        this.factory = factory;
    }

    public async Task<string> NextAsync(DateTime date, CancellationToken cancellationToken)
    {
        // reserve=true writes both the counter and an IssuedOfferNumber row, so the returned
        // Preview is not handed out again.
        var dto = await ExecuteAsync(date, null, save: false, reserve: true, cancellationToken);
        return dto.Preview;
    }

    public Task<OfferNumberingDto> GetAsync(DateTime date, CancellationToken ct)
        => ExecuteAsync(date, null, save: false, reserve: false, ct);

    public Task<OfferNumberingDto> PreviewAsync(DateTime date, OfferNumberingInput input, CancellationToken ct)
        => ExecuteAsync(date, input, save: false, reserve: false, ct);

    public Task<OfferNumberingDto> SaveAsync(DateTime date, OfferNumberingInput input, CancellationToken ct)
        => ExecuteAsync(date, input, save: true, reserve: false, ct);

    // Generowanie numeru i zapis w jednej transakcji.
    // save=true: zapisuje ustawienia i ustawia licznik tak, by następnym numerem był wyliczony.
    // reserve=true: zapisuje licznik i rezerwuje numer (NextAsync).
    // inaczej: tylko podgląd, bez zmian w bazie.
    private async Task<OfferNumberingDto> ExecuteAsync(DateTime date, OfferNumberingInput? input,
        bool save, bool reserve, CancellationToken ct)
    {
        // Validation runs before taking the gate and opening a transaction, so invalid input fails
        // without touching the database.
        if (input is not null) OfferNumberPattern.Validate(input);
        await _gate.WaitAsync(ct);
        try
        {
            var key = "OF:never"; var period = 0;
            await using var db = await factory.CreateDbContextAsync(ct);
            await using var transaction = await db.Database.BeginTransactionAsync(ct);
            var settings = await db.OfferNumbering.SingleOrDefaultAsync(ct) ?? new OfferNumberingSettings();
            var pattern = input?.Pattern.Trim() ?? settings.Pattern;
            var reset = input?.Reset ?? settings.Reset;
            var symbol = input is not null ? string.IsNullOrWhiteSpace(input.Symbol) ? null : input.Symbol.Trim().ToUpperInvariant() : settings.Symbol;
            // The counter key and period come from the reset mode; for example, Monthly on
            // 2024-03-15 gives key "OF:monthly" and period 202403, while the default branch shares
            // one counter with period 0.
            switch (reset)
            {
                case OfferNumberReset.Yearly:
                    (key, period) = (Prefix, date.Year);
                    break;
                case OfferNumberReset.Monthly:
                    (key, period) = ($"{Prefix}:monthly", date.Year * 100 + date.Month);
                    break;
                default:
                    (key, period) = ($"{Prefix}:never", 0);
                    break;
            }
            var sequence = await db.NumberSequences.SingleOrDefaultAsync(
                s => s.Prefix == key && s.Year == period, ct);
            var existingNumbers = (await db.OfferIndex.Select(o => o.Number).ToListAsync(ct))
                .Concat(await db.IssuedOfferNumbers.Select(n => n.Number).ToListAsync(ct))
                .ToHashSet(StringComparer.Ordinal);
            // Without a stored counter, numbering continues from the highest value that
            // OfferNumberPattern.Highest finds among existing numbers.
            var lastValue = sequence?.Last ?? OfferNumberPattern.Highest(pattern, date, reset, existingNumbers, symbol);
            var nextNumber = input?.NextNumber ?? (lastValue < int.MaxValue ? lastValue + 1 : int.MaxValue);
            // Skips occupied values: with lastValue 7, if "OF/2024/008" already exists, 9 is tried
            // next.
            while (nextNumber < int.MaxValue)
            {
                var candidate = OfferNumberPattern.Format(pattern, date, nextNumber, symbol);
                if (!existingNumbers.Contains(candidate)) break;
                nextNumber++;
            }
            if (nextNumber >= int.MaxValue)
                throw new OfferNumberingException("nextNumber", "Licznik osiągnął maksymalną wartość. Zmień wzór lub ustaw następny numer.");
            var number = OfferNumberPattern.Format(pattern, date, nextNumber, symbol);

            // Pure previews make no changes and never commit, so the transaction is discarded when
            // disposed.
            if (save || reserve)
            {
                if (sequence is null)
                {
                    sequence = new NumberSequence { Prefix = key, Year = period };
                    db.NumberSequences.Add(sequence);
                }
                // When saving, the counter is set one below nextNumber so the next reservation
                // yields exactly nextNumber; when reserving, it records the number just issued.
                sequence.Last = reserve ? nextNumber : nextNumber - 1;

                if (save)
                {
                    if (db.Entry(settings).State == EntityState.Detached) db.OfferNumbering.Add(settings);
                    settings.Pattern = pattern;
                    settings.Reset = reset;
                    settings.Symbol = string.IsNullOrWhiteSpace(input?.Symbol) ? null : input!.Symbol!.Trim().ToUpperInvariant();
                    // Keeps the returned DTO's symbol equal to the value just stored.
                    symbol = settings.Symbol;
                }
                if (reserve)
                {
                    db.IssuedOfferNumbers.Add(new IssuedOfferNumber { Number = number });
                }
                await db.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);
            }
            return new OfferNumberingDto(pattern, reset, nextNumber, number, symbol);
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>Ustawienia numeracji ofert (jeden wiersz, Id = 1).</summary>
public sealed class OfferNumberingSettings
{
    /// <summary>
    /// The settings table is treated as a single row, read with SingleOrDefaultAsync.
    /// </summary>
    public int Id { get; set; } = 1;
    public string Pattern { get; set; } = "OF/{RRRR}/{NNN}";
    public OfferNumberReset Reset { get; set; }
    public string? Symbol { get; set; }
}

/// <summary>Numer oferty wydany przez generator; nie jest ponownie przydzielany.</summary>
public sealed class IssuedOfferNumber
{
    /// <summary>
    /// These numbers are loaded into existingNumbers on every call, so a number reserved but never
    /// used as an offer is still skipped.
    /// </summary>
    public string Number { get; set; } = "";
}

/// <summary>Wartości wejściowe wzoru numeracji do podglądu/zapisu.</summary>
public sealed record OfferNumberingInput(string Pattern, OfferNumberReset Reset, int? NextNumber,
    string? Symbol = null);
