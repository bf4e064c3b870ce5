namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Wire shape for one block of the offer document in the offer payload — its
/// id, type, title and markdown plus the render flags (mirrors
/// <see cref="Core.Offers.OfferBlock"/>, listed in <see cref="Core.Offers.OfferDocument.Blocks"/>).
/// </summary>
/// <param name="Id">The block's id.</param>
/// <param name="Type">The block's type.</param>
/// <param name="Title">The block's title, read from its markdown heading; null when it has none.</param>
/// <param name="Markdown">The block's markdown body.</param>
/// <param name="Hidden">
/// True when the block travels with the document but is not shown.
/// </param>
/// <param name="PageBreakBefore">True when the block starts on a fresh page when the document is printed.</param>
/// <remarks>
/// The API-wire projection of the offer document's block list.
/// </remarks>
public sealed record OfferBlockDto(string Id, string Type, string Title, string Markdown, bool Hidden, bool PageBreakBefore);
