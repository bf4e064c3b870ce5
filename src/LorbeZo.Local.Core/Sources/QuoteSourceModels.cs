/*
 * Records for a quote source's stored state: proposal decisions, requirement decisions,
 * applications of proposals with before and after revision and hash, background jobs, and stored
 * file versions. SourceState derives its applied proposals from its applications rather than
 * storing them separately.
 */
namespace LorbeZo.Local.Core.Sources;

    /// <summary>
    /// RevisionAfter and HashAfter are nullable, and UndoneAt defaults to null when omitted.
    /// </summary>
    public sealed record SourceApplication(
        string Id,
        string OperationId,
        int RevisionBefore,
        string HashBefore,
        int? RevisionAfter,
        string? HashAfter,
        IReadOnlyList<AppliedProposal> Proposals,
        ApplicationState State,
        DateTime CreatedAt,
        DateTime? UndoneAt = null);

    public sealed record SourceState
    {
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive, so "A" and "a" are separate entries.
        /// </summary>
        public Dictionary<string, ProposalDecision> Decisions { get; init; } = new(StringComparer.Ordinal);
        public List<SourceApplication> Applications { get; init; } = [];
        public Dictionary<string, RequirementDecision> Requirements { get; init; } = new(StringComparer.Ordinal);
        public List<string> LegacyImported { get; init; } = [];
        /// <summary>
        /// Recomputed on every enumeration; only applications whose State is Applied contribute
        /// their proposals, flattened in list order.
        /// </summary>
        public IEnumerable<AppliedProposal> Applied => Applications.Where(a => a.State == ApplicationState.Applied).SelectMany(a => a.Proposals);
    }

    public sealed record SourceJob
    {
        public required string Id { get; init; }
        public required string OfferId { get; init; }
        public required string MaterialId { get; init; }
        /// <summary>
        /// Versions start at 1 unless set.
        /// </summary>
        public int Version { get; init; } = 1;
        public SourceJobState State { get; init; }
        public string? Detail { get; init; }
        public string? Error { get; init; }
        public SourceJobState? FailedStage { get; init; }
        public bool Force { get; init; }

        // The operator's explicit confirmation that the preflight reading of the
        // received source, format, size, and intrinsic cost is acceptable.
        public bool AcceptReading { get; init; }
        /// <summary>
        /// Defaults to 1 unless set.
        /// </summary>
        public int OcrFrom { get; init; } = 1;
        public DateTime CreatedAt { get; init; }
        public DateTime UpdatedAt { get; init; }
        /// <summary>
        /// Only Queued, Reading and Analyzing count as active; every other state, including null
        /// FailedStage cases, does not.
        /// </summary>
        public bool IsActive => State is SourceJobState.Queued or SourceJobState.Reading or SourceJobState.Analyzing;
    }

    public sealed record SourceVersion
    {
        public int Number { get; init; } = 1;
        public required string File { get; init; }
        public required string Sha256 { get; init; }
        public long SizeBytes { get; init; }
        public DateTime AddedAt { get; init; }
        public string? Url { get; init; }
        public string? FinalUrl { get; init; }
        public string? Title { get; init; }
    }
