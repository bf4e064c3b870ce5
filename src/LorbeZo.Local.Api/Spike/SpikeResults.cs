/*
 * Immutable records carry spike measurements: a PDF's path, size and elapsed milliseconds, and an
 * AI run's timings and token count.
 */
using System.Text.Json;

namespace LorbeZo.Local.Api.Spike;

/// <summary>Spike result shapes.</summary>
internal sealed record SpikePdfResult(string Path, long SizeBytes, double Milliseconds);

/// <summary>
/// Section holds a raw JSON element, so callers read its properties themselves.
/// </summary>
internal sealed record SpikeAiResult(JsonElement Section, double TimeToFirstTokenSeconds, double TotalSeconds, int OutputTokens, long EnginePeakWorkingSetMb);
