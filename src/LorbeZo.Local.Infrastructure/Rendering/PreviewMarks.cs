namespace LorbeZo.Local.Infrastructure.Rendering;

// Marker attributes for the document preview: the ids of the proposals shown
// - in Blocks keyed on a data-block value; in Lines keyed on a line position;
// - in Payment for the payment terms.
public sealed record PreviewMarks(
    IReadOnlyDictionary<string, IReadOnlyList<string>> Blocks,
    IReadOnlyDictionary<int, IReadOnlyList<string>> Lines,
    IReadOnlyList<string> Payment);
