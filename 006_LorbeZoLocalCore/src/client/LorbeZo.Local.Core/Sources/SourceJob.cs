namespace LorbeZo.Local.Core.Sources;

/// <summary>
/// Where an analysis stands. <see cref="Review"/> is distinct from <see cref="Done"/>:
/// a proposal result is never automatically an offer.
/// </summary>
public enum SourceJobState { Queued, Reading, Review, Analyzing, Done, Failed, Canceled }
