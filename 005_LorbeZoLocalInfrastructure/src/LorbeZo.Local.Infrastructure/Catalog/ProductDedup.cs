using System.Collections.Concurrent;
using System.Data.Common;
using Fastenshtein;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Contacts;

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
