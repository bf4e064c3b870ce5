/*
 * Maps the HTTP API for an offer's reference materials under /api/offers/{offerId}/references. It
 * covers uploading files and links, refreshing and excluding them, driving the reading and
 * analysis steps, reading and correcting page text, deciding on proposals and requirements,
 * previewing and applying them, and undoing applications. Each handler hands the work to
 * SourceService and returns one of three shapes. Calls that change the offer return the full offer
 * detail from OfferDetailBuilder, material actions return that material's DTO rebuilt from the
 * whole library, and decision calls return the proposals state DTO. The private helpers at the
 * bottom turn domain records into those DTOs.
 */
using Microsoft.AspNetCore.Mvc;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Licensing;
using LorbeZo.Local.Api.Offers;
using LorbeZo.Local.Api.Sources;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Documents;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Sources;
using LorbeZo.Local.Infrastructure.Rendering;

namespace LorbeZo.Local.Api.Endpoints;

/// <summary>
/// Extension-method host, so registration is a single call to app.MapSourceEndpoints().
/// </summary>
internal static class SourceEndpoints
{
    public static void MapSourceEndpoints(this WebApplication app)
    {
        // Every route below is relative to this group, so each handler receives offerId bound from
        // the URL segment.
        var group = app.MapGroup("/api/offers/{offerId}/references").WithTags("Offer source materials");

        // Lists all materials of the offer together with the service's capability flags and the
        // upload limits.
        group.MapGet("", async (
                string offerId,
                SourceService sources,
                IServiceProvider services,
                CancellationToken ct) =>
                await LibraryAsync(offerId, sources, services, ct))
            .WithName("listOfferReferences");

        // Multipart upload: the files come from the form collection, and the form fields revision
        // and contentHash together form the expected offer version. Antiforgery validation is
        // switched off for this endpoint, which ASP.NET Core would otherwise apply to form-bound
        // minimal API endpoints.
        group.MapPost("", async (
                string offerId,
                IFormFileCollection files,
                [FromForm] int revision,
                [FromForm] string contentHash,
                SourceService sources,
                OfferDetailBuilder detail,
                CancellationToken ct) =>
            {
                // The stored offer returned by the service is fed straight into the detail
                // builder, so the client gets the whole updated offer rather than just the new
                // materials.
                var stored = await sources.AddFilesAsync(offerId, new OfferVersion(revision, contentHash), files, ct);
                return await detail.BuildAsync(stored, ct);
            })
            .WithName("uploadOfferReferences")
            .DisableAntiforgery();

        group.MapPost("/links", async (
                string offerId,
                AddSourceLinkRequest request,
                SourceService sources,
                OfferDetailBuilder detail,
                CancellationToken ct) =>
            {
                // The expected version is converted from the DTO, and a blank operation id is
                // replaced by a freshly generated one before the call.
                var stored = await sources.AddLinkAsync(
                    offerId, Version(request.Expected), OperationId(request.OperationId), request.Url, ct);
                return await detail.BuildAsync(stored, ct);
            })
            .WithName("addOfferReferenceLink");

        group.MapPost("/{materialId}/refresh", async (
                string offerId,
                string materialId,
                SourceChangeRequest request,
                SourceService sources,
                OfferDetailBuilder detail,
                CancellationToken ct) =>
            {
                // RefreshLinkAsync returns a pair; only the stored offer is used for the response
                // and the second element is discarded.
                var (stored, _) = await sources.RefreshLinkAsync(
                    offerId, materialId, Version(request.Expected), OperationId(request.OperationId), ct);
                return await detail.BuildAsync(stored, ct);
            })
            .WithName("refreshOfferReference");

        // Bulk variant that sets the same excluded flag on every id in request.MaterialIds under
        // one expected offer version.
        group.MapPut("/excluded", async (
                string offerId,
                ExcludeSourcesRequest request,
                SourceService sources,
                OfferDetailBuilder detail,
                CancellationToken ct) =>
            {
                var stored = await sources.SetExcludedAsync(
                    offerId, request.MaterialIds, request.Excluded, Version(request.Expected),
                    OperationId(request.OperationId), ct);
                return await detail.BuildAsync(stored, ct);
            })
            .WithName("setOfferReferencesExcluded");

        // Single-material variant; it calls the SetExcludedAsync overload that takes one material
        // id instead of a list.
        group.MapPut("/{materialId}/excluded", async (
                string offerId,
                string materialId,
                ExcludeSourceRequest request,
                SourceService sources,
                OfferDetailBuilder detail,
                CancellationToken ct) =>
            {
                var stored = await sources.SetExcludedAsync(
                    offerId, materialId, request.Excluded, Version(request.Expected),
                    OperationId(request.OperationId), ct);
                return await detail.BuildAsync(stored, ct);
            })
            .WithName("setOfferReferenceExcluded");

        // Analyze, continue, next-pages and cancel all follow one pattern: run the action, then
        // return the material's freshly rebuilt DTO so the client sees its new status.
        group.MapPost("/{materialId}/analyze", async (
                string offerId,
                string materialId,
                SourceService sources,
                IServiceProvider services,
                CancellationToken ct) =>
            {
                await sources.AnalyzeAsync(offerId, materialId, ct);
                // MaterialAsync reloads the full library and picks this material with First, so it
                // throws InvalidOperationException if the material no longer appears in the
                // library.
                return await MaterialAsync(offerId, materialId, sources, services, ct);
            })
            .WithName("analyzeOfferReference");

        group.MapPost("/{materialId}/continue", async (
                string offerId,
                string materialId,
                SourceService sources,
                IServiceProvider services,
                CancellationToken ct) =>
            {
                await sources.ContinueAsync(offerId, materialId, ct);
                return await MaterialAsync(offerId, materialId, sources, services, ct);
            })
            .WithName("continueOfferReference");

        group.MapPost("/{materialId}/next-pages", async (
                string offerId,
                string materialId,
                SourceService sources,
                IServiceProvider services,
                CancellationToken ct) =>
            {
                await sources.NextPagesAsync(offerId, materialId, ct);
                return await MaterialAsync(offerId, materialId, sources, services, ct);
            })
            .WithName("readNextOfferReferencePages");

        group.MapPost("/{materialId}/cancel", async (
                string offerId,
                string materialId,
                SourceService sources,
                IServiceProvider services,
                CancellationToken ct) =>
            {
                await sources.CancelAsync(offerId, materialId, ct);
                return await MaterialAsync(offerId, materialId, sources, services, ct);
            })
            .WithName("cancelOfferReference");

        // Serves the stored file of one material version; the {version:int} constraint means
        // non-numeric versions do not match this route at all.
        group.MapGet("/{materialId}/versions/{version:int}/file", async (
                string offerId,
                string materialId,
                int version,
                SourceService sources,
                CancellationToken ct) =>
            {
                var (material, item, _, _) = await sources.ReadingAsync(offerId, materialId, version, ct);
                // Web materials are served as their PNG page preview, not as an original file.
                if (material.Kind == SourceKind.Web)
                {
                    var preview = sources.PreviewPath(offerId, materialId, version);
                    // Existence is checked before building the result, so a missing preview
                    // surfaces as EntityNotFoundException instead of a failing file result.
                    if (!File.Exists(preview)) throw new EntityNotFoundException("Podgląd strony jest niedostępny.");
                    return Results.File(preview, "image/png");
                }
                // For non-web materials the path comes from the second tuple element of
                // ReadingAsync, and the content type is chosen from its extension.
                var path = sources.OriginalPath(offerId, item);
                if (!File.Exists(path)) throw new EntityNotFoundException("Plik materiału jest niedostępny.");
                return Results.File(path, ContentType(path));
            })
            .WithName("getOfferReferenceFile")
            .Produces(StatusCodes.Status200OK, contentType: "application/octet-stream");

        // Returns the recognised text of one version page by page, with line boxes and
        // confidences.
        group.MapGet("/{materialId}/versions/{version:int}/reading", async (
                string offerId,
                string materialId,
                int version,
                SourceService sources,
                CancellationToken ct) =>
            {
                var (material, _, stored, approved) = await sources.ReadingAsync(offerId, materialId, version, ct);
                // When no stored reading exists, an empty DocumentText is used, so the response
                // carries zero pages and no warnings instead of null.
                var text = stored?.Text ?? new DocumentText([], []);
                return new SourceReadingDto(
                    material.Id,
                    version,
                    material.Format,
                    approved,
                    text.Pages.Select(p => new SourceReadingPageDto(
                        p.Number,
                        p.Width,
                        p.Height,
                        p.Source,
                        p.Confidence,
                        p.Lines.Select(l => new SourceReadingLineDto(l.Text, Box(l.Box), l.Confidence)).ToList())).ToList(),
                    text.Warnings);
            })
            .WithName("getOfferReferenceReading");

        // Saves user corrections of page text, then returns the refreshed material DTO.
        group.MapPut("/{materialId}/versions/{version:int}/reading", async (
                string offerId,
                string materialId,
                int version,
                CorrectReadingRequest request,
                SourceService sources,
                IServiceProvider services,
                CancellationToken ct) =>
            {
                // Each page is sent as a (number, text) pair, and a null text becomes an empty
                // string, so the service never receives null text.
                await sources.CorrectReadingAsync(
                    offerId, materialId, version,
                    request.Pages.Select(p => (p.Number, p.Text ?? "")).ToList(), ct);
                return await MaterialAsync(offerId, materialId, sources, services, ct);
            })
            .WithName("correctOfferReferenceReading");

        // Read-only view of all proposals, requirements, per-material notes and applications for
        // the offer.
        group.MapGet("/proposals", async (string offerId, SourceService sources, CancellationToken ct) =>
        {
            var state = await sources.ProposalsAsync(offerId, ct);
            return ToDto(state);
        }).WithName("getOfferReferenceProposals");

        // Records a decision on one proposal, optionally overriding unit, quantity, name and
        // value.
        group.MapPut("/proposals/{proposalId}", async (
                string offerId,
                string proposalId,
                SourceDecisionRequest request,
                SourceService sources,
                CancellationToken ct) =>
            {
                // Quantity parsing collects its errors under the key "quantity" and ThrowIfAny
                // stops the request before DecideAsync, so an unparsable quantity never reaches
                // the service.
                ValidationErrors errors = new();
                var quantity = DecimalInput.Parse(request.Quantity, "quantity", errors);
                errors.ThrowIfAny();
                // Clean maps blank overrides to null and trims the rest; for example a unit of "
                // kg " is sent as "kg" and "   " as null.
                var state = await sources.DecideAsync(
                    offerId, proposalId,
                    new ProposalDecision(request.Status, Clean(request.Unit), quantity,
                        Clean(request.Name), Clean(request.Value), default),
                    ct);
                return ToDto(state);
            })
            .WithName("decideOfferReferenceProposal");

        // Applies one status to many proposals without any field overrides.
        group.MapPost("/proposals/decisions", async (
                string offerId,
                SourceDecisionsRequest request,
                SourceService sources,
                CancellationToken ct) =>
            {
                // Ids are deduplicated ordinally, so ["a", "a", "b"] yields two decisions and each
                // proposal is decided once; "A" and "a" stay distinct.
                var state = await sources.DecideManyAsync(
                    offerId,
                    request.ProposalIds.Distinct(StringComparer.Ordinal)
                        .Select(id => (id, new ProposalDecision(request.Status, null, null, null, null, default)))
                        .ToList(),
                    ct);
                return ToDto(state);
            })
            .WithName("decideOfferReferenceProposals");

        // Reverts the decisions of the listed proposals in one call.
        group.MapPost("/proposals/decisions/undo", async (
                string offerId,
                UndoSourceDecisionsRequest request,
                SourceService sources,
                CancellationToken ct) =>
            {
                var state = await sources.UndoDecisionsAsync(offerId, request.ProposalIds, ct);
                return ToDto(state);
            })
            .WithName("undoOfferReferenceProposals");

        // Renders a preview of the offer with the selected proposals applied, without storing
        // anything; the endpoint is also marked AllowWhenReadOnly.
        group.MapPost("/proposals/preview", async (
                string offerId,
                SourcePreviewRequest request,
                SourceService sources,
                OfferRenderService rendering,
                CancellationToken ct) =>
            {
                var preview = await sources.PreviewAsync(offerId, request.ProposalIds, ct);
                // The marks from the preview are passed to the renderer together with the
                // previewed document.
                var html = await rendering.RenderAsync(preview.Document, ct, marks: preview.Marks);
                // Each change reports ApplyValue when the proposal item has one and falls back to
                // its plain Value otherwise.
                return new SourcePreviewDto(
                    new OfferVersionDto(preview.Version.Revision, preview.Version.ContentHash),
                    html,
                    preview.Changes.Select(c => new SourcePreviewChangeDto(
                        c.Proposal.Id, c.Proposal.Item.Label, c.Proposal.Item.ApplyValue ?? c.Proposal.Item.Value,
                        c.Place, c.Where, c.InDocument)).ToList(),
                    preview.Warnings);
            })
            .AllowWhenReadOnly()
            .WithName("previewOfferReferenceProposals");

        // DELETE on a proposal undoes its decision rather than removing the proposal.
        group.MapDelete("/proposals/{proposalId}", async (
                string offerId,
                string proposalId,
                SourceService sources,
                CancellationToken ct) =>
            {
                var state = await sources.UndoDecisionAsync(offerId, proposalId, ct);
                return ToDto(state);
            })
            .WithName("undoOfferReferenceProposal");

        // Applies decided proposals to the offer under the expected version; RequireResolved is
        // passed through unchanged.
        group.MapPost("/proposals/apply", async (
                string offerId,
                ApplySourcesRequest request,
                SourceService sources,
                OfferDetailBuilder detail,
                CancellationToken ct) =>
            {
                var stored = await sources.ApplyAsync(
                    offerId, Version(request.Expected), OperationId(request.OperationId), request.RequireResolved, ct);
                return await detail.BuildAsync(stored, ct);
            })
            .WithName("applyOfferReferenceProposals");

        // Reverts a previous application of proposals to the offer.
        group.MapPost("/applications/{applicationId}/undo", async (
                string offerId,
                string applicationId,
                UndoSourceApplicationRequest request,
                SourceService sources,
                OfferDetailBuilder detail,
                CancellationToken ct) =>
            {
                // Unlike the other calls, this one requires a client-supplied operation id of at
                // most 128 characters; a blank or 129-character id is rejected with a validation
                // error keyed "operationId", and no id is generated.
                if (string.IsNullOrWhiteSpace(request.OperationId) || request.OperationId.Length > 128)
                {
                    throw new DomainValidationException(new Dictionary<string, string[]>
                    {
                        ["operationId"] = ["Brak poprawnego identyfikatora operacji."]
                    });
                }
                var stored = await sources.UndoApplicationAsync(
                    offerId, applicationId, Version(request.Expected), request.OperationId, ct);
                return await detail.BuildAsync(stored, ct);
            })
            .WithName("undoOfferReferenceApplication");

        // Sets the status of one requirement and optionally links it to an offer block id, with a
        // blank block id treated as none.
        group.MapPut("/requirements/{requirementId}", async (
                string offerId,
                string requirementId,
                RequirementDecisionRequest request,
                SourceService sources,
                CancellationToken ct) =>
            {
                var state = await sources.DecideRequirementAsync(
                    offerId, requirementId, request.Status, Clean(request.BlockId), ct);
                return ToDto(state);
            })
            .WithName("decideOfferRequirement");

        // Applies one status to a list of requirements.
        group.MapPost("/requirements/decisions", async (
                string offerId,
                RequirementDecisionsRequest request,
                SourceService sources,
                CancellationToken ct) =>
            {
                var state = await sources.DecideRequirementsAsync(offerId, request.RequirementIds, request.Status, ct);
                return ToDto(state);
            })
            .WithName("decideOfferRequirements");

        group.MapPost("/requirements/decisions/undo", async (
                string offerId,
                UndoRequirementDecisionsRequest request,
                SourceService sources,
                CancellationToken ct) =>
            {
                // Undo reuses DecideRequirementsAsync with a null status, so clearing a decision
                // and setting one go through the same path.
                var state = await sources.DecideRequirementsAsync(offerId, request.RequirementIds, null, ct);
                return ToDto(state);
            })
            .WithName("undoOfferRequirements");

        // DELETE on a requirement clears its decision.
        group.MapDelete("/requirements/{requirementId}", async (
                string offerId,
                string requirementId,
                SourceService sources,
                CancellationToken ct) =>
            {
                // Both the status and the block id are passed as null, which clears the decision
                // and the block link together.
                var state = await sources.DecideRequirementAsync(offerId, requirementId, null, null, ct);
                return ToDto(state);
            })
            .WithName("undoOfferRequirement");
    }

    /// <summary>
    /// Builds the library DTO from every entry and adds the service's link, OCR and AI availability
    /// plus the accepted file extensions and maximum file size.
    /// </summary>
    private static async Task<SourceLibraryDto> LibraryAsync(
        string offerId, SourceService sources, IServiceProvider services, CancellationToken ct)
    {
        var entries = await sources.LibraryAsync(offerId, ct);
        var materials = entries.Select(ToDto).ToList();
        return new SourceLibraryDto(materials, sources.LinksAvailable, sources.OcrAvailable, sources.AiAvailable,
            SourceMaterials.FileExtensions, SourceMaterials.MaxFileBytes);
    }

    /// <summary>
    /// Rebuilds the whole library to return a single material, so its cost grows with the number of
    /// materials in the offer.
    /// </summary>
    private static async Task<SourceMaterialDto> MaterialAsync(
        string offerId, string materialId, SourceService sources, IServiceProvider services, CancellationToken ct)
    {
        var dto = await LibraryAsync(offerId, sources, services, ct);
        return dto.Materials.First(m => m.Id == materialId);
    }

    /// <summary>
    /// Maps one library entry to its DTO, deriving a single status and the page lists used for
    /// reading progress.
    /// </summary>
    private static SourceMaterialDto ToDto(SourceEntry entry)
    {
        var material = entry.Material;
        var reading = entry.Reading?.Text;
        // Exclusion wins first. Next, a job counts only if it belongs to the current version and
        // is not Done, and its state is mapped directly, with any state outside the listed ones
        // becoming Canceled. Otherwise the status is Ready when an analysis exists and Waiting
        // when none does. For example, a queued job for version 2 while version 3 is current is
        // ignored.
        var status = material.Excluded ? SourceStatus.Excluded
            : entry.Job is { } job && job.Version == material.Current.Number && job.State != SourceJobState.Done
                ? job.State switch
                {
                    SourceJobState.Queued => SourceStatus.Queued,
                    SourceJobState.Reading => SourceStatus.Reading,
                    SourceJobState.NeedsConfirmation => SourceStatus.Review,
                    SourceJobState.Analyzing => SourceStatus.Analyzing,
                    SourceJobState.Failed => SourceStatus.Failed,
                    _ => SourceStatus.Canceled
                }
                : entry.Analysis is not null ? SourceStatus.Ready : SourceStatus.Waiting;
        var analysis = entry.Analysis;
        // Coverage is computed only when an analysis exists; without it, unread pages fall back to
        // pages whose Source is Unread and the weak-page list stays empty.
        var coverage = analysis is not null ? SourceCoverage.Of(reading, analysis) : null;
        // Job detail is hidden for Ready and Excluded materials, and the job error is shown only
        // for Failed ones.
        return new SourceMaterialDto(
            material.Id,
            material.Name,
            material.Kind,
            material.Format,
            material.AddedAt,
            material.Excluded,
            VersionDto(material.Current),
            material.Versions.Select(VersionDto).ToList(),
            status,
            status == SourceStatus.Ready || status == SourceStatus.Excluded ? null : entry.Job?.Detail,
            status == SourceStatus.Failed ? entry.Job?.Error : null,
            reading?.Pages.Count ?? 0,
            coverage?.UnreadPages ?? (reading?.Pages
                .Where(p => p.Source == PageSource.Unread).Select(p => p.Number).ToList() ?? []),
            coverage?.WeakPages ?? [],
            reading?.PagesForNextBatch() ?? [],
            entry.Corrected,
            entry.Analysis?.ByModel == true,
            entry.HasPreview,
            entry.Analysis?.LegacyItems is not null
                || !material.Current.File.Contains('/', StringComparison.Ordinal));
    }

    /// <summary>
    /// Only the file name is exposed; Path.GetFileName drops any directory part of the stored path.
    /// </summary>
    private static SourceVersionDto VersionDto(SourceVersion v) =>
        new(v.Number, Path.GetFileName(v.File), v.SizeBytes, v.AddedAt, v.Url, v.FinalUrl, v.Title);

    /// <summary>
    /// Flattens the proposals state into one DTO, resolving material names, formats and block
    /// titles through lookups built once.
    /// </summary>
    private static SourceProposalsDto ToDto(SourceProposalsState state)
    {
        // ToDictionary throws ArgumentException if two materials share an id; material ids missing
        // from this map later resolve to an empty name.
        var names = state.Materials.ToDictionary(m => m.Id, m => m.Name, StringComparer.Ordinal);
        var formats = state.Materials.ToDictionary(m => m.Id, m => m.Format, StringComparer.Ordinal);
        // Block titles fall back to the block id when OfferBlockText.Title finds none.
        var offerBlocks = state.Offer.Document.Blocks
            .ToDictionary(b => b.Id, b => OfferBlockText.Title(b.Markdown) ?? b.Id, StringComparer.Ordinal);
        // The boolean after Decided is true only for proposals not yet applied, without a line
        // item, and whose Apply is set to something other than "taxCode". A word diff is computed
        // only when both Before and After are present.
        var proposals = state.View.Proposals.Select(p => new SourceProposalDto(
            p.Id, p.MaterialId, names.GetValueOrDefault(p.MaterialId) ?? "", p.Version, p.Kind,
            p.Item.Group, p.Item.Label, p.Item.Value, p.Item.Status,
            p.Item.Source is { } itemSource ? Source(itemSource) : null,
            p.Item.Note, p.Item.Fix,
            p.Item.Line?.Unit, p.Item.Line?.Quantity is { } q ? DecimalInput.Quantity(q) : null, p.Item.Line?.Name,
            p.Decided,
            p.AppliedIn is null && p.Item.Line is null && p.Item.Apply is not (null or "taxCode"),
            p.TargetBlockId,
            p.TargetBlockId is { } bid ? offerBlocks.GetValueOrDefault(bid) : null,
            p.Before,
            p.After,
            p.Before is not null && p.After is not null ? WordDiff.Compute(p.Before, p.After) : null,
            p.ConflictsWith,
            p.Item.Conflict,
            p.Duplicate,
            p.AppliedIn)).ToList();
        // Requirements keep both the proposed status and the decided status, so each requirement
        // is shown with both values.
        var requirements = state.View.Requirements.Select(r => new SourceRequirementDto(
            r.Id, r.MaterialId, names.GetValueOrDefault(r.MaterialId) ?? "", r.Version,
            r.Kind, r.Text, Source(r.Source), r.ProposedStatus, r.ProposedByModel,
            r.Status, r.Decided, r.NeedsRecheck, r.BlockId, r.BlockTitle, r.Note)).ToList();
        // Per-material notes carry coverage and per-page scan data for each material version in
        // the view.
        var materials = state.View.Materials.Select(n => new SourceMaterialNotesDto(
            n.MaterialId, names.GetValueOrDefault(n.MaterialId) ?? "", n.Version,
            formats.GetValueOrDefault(n.MaterialId),
            n.Warnings, n.Injections.Select(Source).ToList(),
            new SourceCoverageDto(n.Coverage.Pages, n.Coverage.UnreadPages, n.Coverage.WeakPages,
                n.Coverage.AnalyzedLines, n.Coverage.TotalLines, n.Coverage.Complete, n.Coverage.ByModel),
            n.Scans.Select(p => new ScanPageDto(p.Page, p.Read, p.Confidence, p.Weak)).ToList(),
            n.HasLayout)).ToList();
        var version = state.Offer.Version;
        // Pending applications are left out and the rest are listed newest first. The flag is true
        // only for an Applied entry with RevisionBefore above zero whose after-revision and
        // after-hash still equal the current offer version. For example, an application that moved
        // the offer from revision 5 to 6 is flagged while the offer is still at revision 6 with
        // the same hash, and stops being flagged once a later edit moves it to revision 7.
        var applications = state.State.Applications
            .Where(a => a.State != ApplicationState.Pending)
            .OrderByDescending(a => a.CreatedAt)
            .Select(a => new SourceApplicationDto(
                a.Id, a.CreatedAt, a.Proposals.Count, a.State,
                a.State == ApplicationState.Applied
                    && a.RevisionBefore > 0
                    && a.RevisionAfter == version.Revision
                    && a.HashAfter == version.ContentHash,
                a.RevisionAfter))
            .ToList();
        // The count of proposals ready to apply is taken from View.ToApply, next to the Open value
        // and the Processing flag.
        return new SourceProposalsDto(new OfferVersionDto(version.Revision, version.ContentHash),
            proposals, requirements, materials, state.View.Open,
            state.View.ToApply.Count(), state.Processing, applications);
    }

    /// <summary>
    /// Converts a checklist source reference, including its optional box, into its DTO.
    /// </summary>
    internal static ChecklistSourceDto Source(ChecklistSource s) =>
        new(s.Page, Box(s.Box), s.Quote, s.Confidence);

    /// <summary>
    /// A null box stays null instead of becoming an empty box.
    /// </summary>
    private static ChecklistBoxDto? Box(TextBox? b) => b is null
        ? null : new ChecklistBoxDto(b.X, b.Y, b.Width, b.Height);

    /// <summary>
    /// The extension is lower-cased before matching, so ".JPEG" still maps to image/jpeg; any other
    /// extension, such as ".csv", is served as UTF-8 plain text.
    /// </summary>
    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".md" => "text/markdown; charset=utf-8",
        _ => "text/plain; charset=utf-8"
    };

    /// <summary>
    /// Converts the client's expected version into the domain value passed to the service.
    /// </summary>
    private static OfferVersion Version(OfferVersionDto dto) => new(dto.Revision, dto.ContentHash);

    /// <summary>
    /// A null, empty or whitespace id is replaced by a newly generated operation id; any other id
    /// is kept as sent, untrimmed.
    /// </summary>
    private static string OperationId(string? id) => string.IsNullOrWhiteSpace(id) ? Core.Ids.Operation() : id;

    /// <summary>
    /// Returns null for null, empty or whitespace input and the trimmed string otherwise; for
    /// example "  Widget " becomes "Widget".
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
