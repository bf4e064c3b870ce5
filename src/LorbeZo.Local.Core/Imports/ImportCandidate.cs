using System.Collections.Generic;

namespace LorbeZo.Local.Core.Imports;

/// <summary>
/// Pozycja importu dopasowana do produktu z bazy lokalnej — plan zmian wraz z powodem.
/// </summary>
public sealed record ImportCandidate(
    ImportedRow Row,
    CandidateChange Change,
    string? ProductId,
    string? ProductName,
    IReadOnlyList<string> Changes,
    IReadOnlyList<string> Issues,
    bool Selectable,
    bool SelectedByDefault);
