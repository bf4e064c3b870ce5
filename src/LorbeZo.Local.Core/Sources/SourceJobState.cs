namespace LorbeZo.Local.Core.Sources;

/// <summary>
/// Where an analysis stands. <see cref="NeedsConfirmation"/> is distinct from <see cref="Done"/>:
/// a proposal result is never automatically an offer.
/// </summary>
public enum SourceJobState { Queued, Reading, NeedsConfirmation, Analyzing, Done, Failed, Cancelled }
