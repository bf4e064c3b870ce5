namespace LorbeZo.Local.Infrastructure.Rendering;

// Marker attributes for the document preview:
// - Blocks keyed on a data-block value; Lines keyed on a number;
// - Payment lists preset CSS classes.
public sealed record PreviewMarks(
    IReadOnlyDictionary<string, IReadOnlyList<string>> Blocks,
    IReadOnlyDictionary<int, IReadOnlyList<string>> Lines,
    IReadOnlyList<string> Payment);
