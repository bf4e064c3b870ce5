namespace LorbeZo.Local.Core.Export;

/// <summary>
/// The one place the offer's PDF is made — ADR-039.
/// </summary>
public interface IPdfExporter
{
    /// <summary>
    /// Renders <paramref name="html"/> — a self-contained Polish document — into a
    /// PDF at <paramref name="outputPath"/>, replacing what was there. Completes when the
    /// file is final; a renderer that fails surfaces its error.
    /// </summary>
    Task ExportAsync(string html, string outputPath, CancellationToken cancellationToken);
}
