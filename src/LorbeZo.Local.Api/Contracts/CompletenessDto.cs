/*
 * Immutable record pairing a completeness flag with a read-only list of missing entries.
 */
using System.Collections.Generic;

namespace LorbeZo.Local.Api.Contracts;

public sealed record CompletenessDto(
    bool Complete,
    IReadOnlyList<string> Missing);
