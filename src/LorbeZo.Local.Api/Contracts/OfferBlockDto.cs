namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Wire shape for one document block in the offer payload — a Text element's
/// id/type/title/markdown, or a container marker's structural-region
/// open/close sentinel with an empty body. The node's
/// CONSTRUCT-CLASS <c>Meta</c> bag and Docx section properties stay off the
/// wire; only these render-relevant flags travel (mirrors
/// <see cref="Core.Documents.OfferDocument.Blocks"/>' own scope note).
/// </summary>
/// <param name="Id">The Word content control's tag after the <c>block:</c> prefix.</param>
/// <param name="Type">The persisted BLOCK TYPE INSTANCE identifier.</param>
/// <param name="Title">The block's human title — the Text model's display name, or a marker's bracketed sentinel.</param>
/// <param name="Markdown">The block's markdown body, empty for a container marker.</param>
/// <param name="Hidden">
/// True when the block lives in a hidden structural region — the independent
/// premise of markdown rendering's granular <c>{hidden}</c> state, no
/// longer a sentinel-text fallback.
/// </param>
/// <param name="PageBreakBefore">True when a container marker's region starts on a fresh page.</param>
/// <remarks>
/// The API-wire projection of the realised payload's block list.
/// </remarks>
public sealed record OfferBlockDto(string Id, string Type, string Title, string Markdown, bool Hidden, bool PageBreakBefore);
