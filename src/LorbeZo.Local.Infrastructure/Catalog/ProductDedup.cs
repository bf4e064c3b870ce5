/*
 * Defines the records and enum used to report duplicate-product scans, merges and past decisions,
 * plus a score for how alike two names are: Levenshtein edit distance scaled by the longer name's
 * length.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using Fastenshtein;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Infrastructure.Catalog;

public sealed record MergeResult(
    string MergeId,
    Product Target,               // target merged into (canonical)
    string SourceId,
    IReadOnlyList<string> AliasCodes);

public sealed record DuplicateScan(
    DateTime ScannedAt,
    int ProductCount,
    IReadOnlyList<DuplicatePair> Pairs);

public sealed record DuplicateHistoryEntry(
    DuplicateHistoryKind Kind,
    string Id,
    string AId,
    string BId,
    string AName,
    string BName,
    DateTime CreatedAt,
    DateTime? UndoneAt);

public enum DuplicateHistoryKind
{
    Merge,
    DecidedSame,
    DecidedDifferent,
}

public static partial class DuplicateFinder
{
    /// <summary>Podobieństwo dwóch znormalizowanych nazw: 1 − odległość Levenshteina / długość dłuższej.</summary>
    public static double Similarity(string a, string b)
    {
        // For example, "kot" and "kod" differ by one edit over length 3, giving 1 − 1/3 ≈ 0.67.
        // Two empty strings give length 0 and return 1 rather than dividing by zero. The double
        // cast keeps the division from truncating to an integer.
        var length = Math.Max(a.Length, b.Length);
        return length == 0 ? 1 : 1 - (double)Levenshtein.Distance(a, b) / length;
    }
}
