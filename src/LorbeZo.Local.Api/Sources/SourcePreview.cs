/*
 * Immutable records that group the data for previewing source proposals against an offer. One
 * gathers the stored offer, source view, state, materials and a processing count. The other pairs
 * an offer version and document with marks, per-proposal changes and warnings.
 */
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Infrastructure.Rendering;

namespace LorbeZo.Local.Api.Sources;

internal sealed record SourceProposalsState(
    StoredOffer Offer,
    SourceView View,
    SourceState State,
    IReadOnlyList<SourceMaterial> Materials,
    int Processing);

internal sealed record SourcePreviewChange(
    SourceProposal Proposal,
    SourcePreviewPlace Place,
    string Where,
    bool InDocument);

internal sealed record SourcePreview(
    OfferVersion Version,
    OfferDocument Document,
    PreviewMarks Marks,
    IReadOnlyList<SourcePreviewChange> Changes,
    IReadOnlyList<string> Warnings);
