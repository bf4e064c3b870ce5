/*
 * Immutable records carrying an archive flag, an exported file's path, name and size (plus page
 * count for PDFs), and offer text.
 */
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Api.Contracts;

public sealed record ArchiveRequest(bool Archived);

public sealed record PdfExportResponse(string Path, string FileName, long SizeBytes, int Pages);

public sealed record ExportFileResponse(string Path, string FileName, long SizeBytes);

public sealed record OfferTextResponse(string Text);
