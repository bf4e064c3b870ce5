/*
 * Registers the HTTP routes under /api/offers that create an offer draft and then edit its
 * metadata, lines and content blocks. Edit routes pass the caller's expected version and an
 * operation id to OfferService, mostly through UpdateAsync with a lambda that returns a modified
 * copy of the document, or through SaveItemsAsync for priced lines. Every route answers with the
 * detail DTO from OfferDetailBuilder, built with historical: false. Creation first resolves or
 * creates the client and investment, then stamps the seller and template version from the current
 * brand. Private helpers at the end convert version DTOs, supply operation ids, trim text and
 * build field-level validation exceptions.
 */
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Offers;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Clients;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Rendering;

namespace LorbeZo.Local.Api.Endpoints;
#pragma warning disable MA0048 // Endpoint registration methods are naturally multi-group.
internal static class OfferEditEndpoints
{
    /// <summary>
    /// Extension method called on the app at startup; besides the routes below it also registers
    /// the offer history routes.
    /// </summary>
    public static void MapOfferEditEndpoints(this WebApplication app)
    {
        var offers = app.MapGroup("/api/offers").WithTags("Offer editing");

        offers.MapPost("", async (CreateOfferRequest request,
            OfferService service, IClientRepository clients,
            IBrandStore brand, OfferDetailBuilder detail, CancellationToken ct) =>
        {
            // The brand is read once, so the seller snapshot and the template version stamped on
            // the draft come from the same brand record.
            var current = await brand.GetCurrentAsync(ct);
            // The client and investment part of the input is built first, and the brand-derived
            // fields are then overlaid with a non-destructive copy.
            var input = await NewOfferInputAsync(request, clients, ct) with
            {
                Seller = OfferRenderService.SellerFrom(current),
                TemplateVersion = current.Version,
            };
            var offer = await service.CreateDraftAsync(input, ct);
            // The 201 response carries a Location that points at the getOffer route below, with
            // the new draft's detail as its body.
            var location = $"/api/offers/{offer.Id}";
            var body = await detail.BuildAsync(offer, ct, historical: false);
            return Results.Created(location, body);
        }).WithName("createOffer").Produces<OfferDetailDto>(StatusCodes.Status201Created);

        offers.MapGet("/{offerId}", static async (string offerId, OfferService service, OfferDetailBuilder detail,
            CancellationToken ct) => await detail.BuildAsync(
                await service.GetAsync(offerId, ct), ct, historical: false)).WithName("getOffer");

        app.MapOfferHistoryEndpoints();

        offers.MapPut("/{offerId}/title", async (string offerId, UpdateOfferTitleRequest request,
            OfferService service, OfferDetailBuilder detail, CancellationToken ct) =>
        {
            // Only the title changes; Clean trims it and turns a blank title into null.
            var offer = await service.UpdateAsync(offerId, Version(request.Expected), OperationId(request.OperationId),
                d => d with { Metadata = d.Metadata with { Title = Clean(request.Title)! } }, ct);
            return await detail.BuildAsync(offer, ct, historical: false);
        }).WithName("updateOfferTitle");

#pragma warning disable MA0051 // Long endpoint methods keep related inputs visible; splitting sequential steps would obscure them.
        offers.MapPut("/{offerId}/recipient", async (string offerId, UpdateOfferRecipientRequest request,
            OfferService service, IClientRepository clients, OfferDetailBuilder detail, CancellationToken ct) =>
        {
            // The offer is loaded before any update because the retry and version checks and the
            // client lookup all run before UpdateAsync.
            var current = await service.GetAsync(offerId, ct);
            var operationId = OperationId(request.OperationId);
            // A repeated request with the same operation id as the last applied change returns the
            // current state instead of failing. After the first attempt succeeded, the version no
            // longer matches Expected, so the conflict check below would otherwise reject the
            // retry.
            if (current.Document.Metadata.LastOperationId == operationId)
                return await detail.BuildAsync(current, ct, historical: false);

            // The version is checked here so that a stale request fails with a conflict carrying
            // the current version before any client or investment lookup.
            if (current.Version != Version(request.Expected))
                throw new OfferConflictException(current.Version);

            if (string.IsNullOrWhiteSpace(request.ClientId))
                throw Invalid("clientId", "Wybierz klienta z listy.");

            var client = await clients.FindAsync(request.ClientId, ct)
                ?? throw Invalid("clientId", "Wybierz klienta z listy.");
            var investmentId = request.InvestmentId;
            // A null investment id clears the investment. A given id must belong to the chosen
            // client, otherwise a field error on investmentId is raised.
            var investment = investmentId is null
                ? null
                : client.Investments.FirstOrDefault(i => i.Id == investmentId)
                    ?? throw Invalid("investmentId", "Wybierz inwestycję tego klienta.");

            // When the client stays the same, the stored customer snapshot is kept, including
            // edits such as a changed contact person. Only a different client replaces it with a
            // fresh copy of the client record. The investment snapshot is always rebuilt from the
            // lookup above.
            var offer = await service.UpdateAsync(offerId, Version(request.Expected), operationId,
                d => d with
                {
                    Metadata = d.Metadata with
                    {
                        ClientId = client.Id,
                        Customer = d.Metadata.ClientId == client.Id ? d.Metadata.Customer : new PartySnapshot
                        {
                            Name = client.Name,
                            ContactPerson = client.ContactPerson,
                            TaxId = client.TaxId,
                            Address = client.Address,
                            Email = client.Email,
                            Phone = client.Phone,
                        },
                        InvestmentId = investment?.Id,
                        Investment = investment is null ? null : new InvestmentSnapshot
                        {
                            Name = investment.Name,
                            Address = investment.Address,
                        },
                    },
                }, ct);
            return await detail.BuildAsync(offer, ct, historical: false);
        }).WithName("updateOfferRecipient");
#pragma warning restore MA0051

        offers.MapPut("/{offerId}/details", async (string offerId, UpdateOfferDetailsRequest request,
            OfferService service, IClientRepository clients, OfferDetailBuilder detail, CancellationToken ct) =>
        {
            // The investment is validated only when the request names one that differs from the
            // stored id. Example: the stored id is inv-1 and the request sends inv-2, so inv-2
            // must be among the investments of the offer's current client. When the offer has no
            // client, client is null and the request is rejected.
            var current = await service.GetAsync(offerId, ct);
            // A changed investment is accepted only when it belongs to the offer's client.
            var investment = current.Document.Metadata.Investment;
            if (request.InvestmentId is { } investmentId &&
                investmentId != current.Document.Metadata.InvestmentId)
            {
                var client = current.Document.Metadata.ClientId is null
                    ? null
                    : await clients.FindAsync(current.Document.Metadata.ClientId, ct);
                var chosen = client?.Investments.FirstOrDefault(i => i.Id == investmentId)
                    ?? throw Invalid("investmentId", "Wybierz inwestycję tego klienta.");
                investment = new InvestmentSnapshot { Name = chosen.Name, Address = chosen.Address };
            }

            // Fields other than the brief, availability and investment are overwritten as sent. A
            // blank title, contact person or payment terms becomes null, and a null ValidUntil
            // clears the date.
            var offer = await service.UpdateAsync(offerId, Version(request.Expected),
                OperationId(request.OperationId), d => d with
            {
                Metadata = d.Metadata with
                {
                    OfferType = request.OfferType,
                    // Keep the stamped template unless the offer's type actually
                    // changes, which re-points it at that family's template.
                    TemplateId = request.OfferType == d.Metadata.OfferType
                        ? d.Metadata.TemplateId
                        : OfferTemplates.For(request.OfferType).Id,
                    Title = Clean(request.Title),
                    Customer = d.Metadata.Customer with { ContactPerson = Clean(request.ContactPerson) },
                    InvestmentId = request.InvestmentId ?? d.Metadata.InvestmentId,
                    Investment = investment,
                    // A missing brief keeps the existing one; within a sent
                    // brief only omitted agreements keep their existing text.
                    Brief = request.Brief is not { } brief ? d.Metadata.Brief : new OfferBrief
                    {
                        Needs = Clean(brief.Needs),
                        Deadline = Clean(brief.Deadline),
                        Constraints = Clean(brief.Constraints),
                        Budget = Clean(brief.Budget),
                        Agreements = brief.Agreements is null
                            ? d.Metadata.Brief?.Agreements
                            : Clean(brief.Agreements),
                    },
                    PaymentTerms = Clean(request.PaymentTerms),
                    ValidUntil = request.ValidUntil,
                    // A controlled checkbox, not a nullable tri-state: null
                    // keeps the existing answer, anything else records it.
                    Availability = request.Availability is not { } availability
                        ? d.Metadata.Availability
                        : new MaterialsAvailability
                        {
                            Confirmed = availability.Confirmed,
                            ConfirmedOn = availability.Confirmed
                                ? availability.ConfirmedOn : null,
                        },
                },
            }, ct);
            return await detail.BuildAsync(offer, ct, historical: false);
        }).WithName("updateOfferDetails");

        offers.MapPut("/{offerId}/lines", async (string offerId, UpdateOfferLinesRequest request,
            OfferService service, OfferLineMapper mapper, OfferDetailBuilder detail, CancellationToken ct) =>
        {
            var current = await service.GetAsync(offerId, ct);
            // The mapper builds both the offer items and their cost lines from the requested
            // lines, using the current document as context. SaveItemsAsync then stores the whole
            // set for the expected version.
            var (items, cost) = await mapper.MapAsync(request.Lines, current.Document, ct);
            var offer = await service.SaveItemsAsync(offerId, Version(request.Expected),
                OperationId(request.OperationId), items, cost, ct);
            return await detail.BuildAsync(offer, ct, historical: false);
        }).WithName("updateOfferLines");

#pragma warning disable MA0051 // Cohesive single endpoint action; extraction would obscure sequential request mapping.
        offers.MapPost("/{offerId}/lines/from-catalog", async (string offerId, AddCatalogLineRequest request,
            OfferService service, ICatalogRepository catalog, IOfferCostRepository costRepository,
            OfferDetailBuilder detail, TimeProvider clock, CancellationToken ct) =>
        {
            // An unknown product ends in a not-found error, while an archived product is a
            // validation error on productId.
            var product = await catalog.FindAsync(request.ProductId, ct)
                ?? throw new EntityNotFoundException($"Nie znaleziono pozycji katalogu {request.ProductId}.");
            if (product.Archived)
                throw Invalid("productId", "Ta pozycja jest zarchiwizowana — przywróć ją w katalogu, aby jej użyć.");

            var current = await service.GetAsync(offerId, ct);
            // The line is priced from the catalog product with today's UTC date. FromProduct may
            // return no cost line, and in that case the existing cost lines are saved unchanged.
            var (item, cost) = OfferLineMapper.FromProduct(product,
                DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime));
            // Cost lines are read for the revision that was just loaded, and the new one is
            // appended to them. The new item is likewise appended after the existing items, so the
            // catalog line always lands last.
            var existing = await costRepository.GetAsync(offerId, current.Version.Revision, ct);
            IReadOnlyList<OfferCostLine> costs = cost is null ? existing : [.. existing, cost];

            var offer = await service.SaveItemsAsync(offerId, Version(request.Expected),
                OperationId(request.OperationId), [.. current.Document.Metadata.Items, item], costs, ct);
            return await detail.BuildAsync(offer, ct, historical: false);
        }).WithName("addOfferLineFromCatalog");
#pragma warning restore MA0051

        offers.MapPut("/{offerId}/blocks/{blockId}",
                async (
                    string offerId, string blockId, UpdateBlockRequest request, OfferService service,
                    OfferDetailBuilder detail, CancellationToken ct) =>
                {
                    var offer = await service.UpdateAsync(offerId, Version(request.Expected),
                        OperationId(request.OperationId), d =>
                    {
                        // The block is looked up inside the update lambda, so it comes from the
                        // same document the change is applied to.
                        var existing = d.Blocks.FirstOrDefault(b => b.Id == blockId)
                            ?? throw new EntityNotFoundException($"Nie znaleziono sekcji {blockId}.");
                        // Each field of the request is optional. A null Markdown, Hidden or
                        // PageBreakBefore keeps the block's current value.
                        var markdown = request.Markdown ?? existing.Markdown;
                        // A title that is sent must not be blank. It is written into the markdown
                        // as a level-2 heading, and this happens after Markdown is chosen, so a
                        // request with both applies the title to the new text.
                        if (request.Title is { } title)
                        {
                            if (string.IsNullOrWhiteSpace(title))
                                throw Invalid("title", "Podaj nazwę sekcji.");
                            markdown = OfferBlockText.WithTitle(markdown, title, 2);
                        }
                        var updated = existing with
                        {
                            Markdown = markdown,
                            Hidden = request.Hidden ?? existing.Hidden,
                            PageBreakBefore = request.PageBreakBefore ?? existing.PageBreakBefore,
                        };
                        // The block is replaced in place, so its position in the order stays the
                        // same.
                        return d with { Blocks = [.. d.Blocks.Select(b => b.Id == blockId ? updated : b)] };
                    }, ct);
                    return await detail.BuildAsync(offer, ct, historical: false);
                })
            .WithName("updateOfferBlock");

        offers.MapPost("/{offerId}/blocks",
                async (
                    string offerId, AddBlockRequest request, OfferService service, OfferDetailBuilder detail,
                    CancellationToken ct) =>
                {
                    // The title is checked before any update because it is needed for both the
                    // block id and the block's heading.
                    if (string.IsNullOrWhiteSpace(request.Title))
                        throw Invalid("title", "Podaj nazwę sekcji.");

                    var offer = await service.UpdateAsync(offerId, Version(request.Expected),
                        OperationId(request.OperationId), d =>
                    {
                        // The new block's markdown holds only the level-2 title heading, and its
                        // id is a slug of the title that is unique among the existing blocks.
                        var block = new OfferBlock(UniqueBlockId(request.Title, d.Blocks), null,
                            OfferBlockText.WithTitle("", request.Title, 2));
                        var blocks = d.Blocks.ToList();
                        // A missing or unknown AfterBlockId yields -1, which appends the block at
                        // the end. Example: with blocks [a, b, c] and AfterBlockId b, FindIndex
                        // returns 1, so the block is inserted at 2, giving [a, b, new, c].
                        var at = request.AfterBlockId is null
                            ? -1 : blocks.FindIndex(b => b.Id == request.AfterBlockId);
                        blocks.Insert(at >= 0 ? at + 1 : blocks.Count, block);
                        return d with { Blocks = [.. blocks] };
                    }, ct);
                    return await detail.BuildAsync(offer, ct, historical: false);
                })
            .WithName("addOfferBlock");

        offers.MapPost("/{offerId}/blocks/{blockId}/remove",
                async (
                    string offerId, string blockId, RemoveBlockRequest request, OfferService service,
                    OfferDetailBuilder detail, CancellationToken ct) =>
                {
                    var offer = await service.UpdateAsync(offerId, Version(request.Expected),
                        OperationId(request.OperationId), d =>
                    {
                        var block = d.Blocks.FirstOrDefault(b => b.Id == blockId)
                            ?? throw new EntityNotFoundException($"Nie znaleziono sekcji {blockId}.");
                        // The pricing table block can only be hidden through the update route;
                        // removing it is always rejected.
                        if (block.IsPricingTable)
                            throw Invalid("blockId", "Blok wyceny jest częścią każdej oferty — możesz go ukryć w PDF, ale nie usunąć.");
                        return d with { Blocks = [.. d.Blocks.Where(b => b.Id != blockId)] };
                    }, ct);
                    return await detail.BuildAsync(offer, ct, historical: false);
                })
            .WithName("removeOfferBlock");

        offers.MapPut("/{offerId}/blocks/order",
                async (
                    string offerId, ReorderBlocksRequest request, OfferService service,
                    OfferDetailBuilder detail, CancellationToken ct) =>
                {
                    var offer = await service.UpdateAsync(offerId, Version(request.Expected),
                        OperationId(request.OperationId), d =>
                    {
                        // Ids are compared ordinally. ToDictionary also needs the document's block
                        // ids to be unique.
                        var byId = d.Blocks.ToDictionary(b => b.Id, StringComparer.Ordinal);
                        // The request must be an exact permutation of the existing ids. Example:
                        // the blocks are {a, b, c} and the request is [a, a, b]. The count 3
                        // matches and every id is known, but only 2 ids are distinct, so the
                        // request is rejected.
                        if (request.BlockIds.Count != byId.Count ||
                            request.BlockIds.Any(id => !byId.ContainsKey(id)) ||
                            request.BlockIds.Distinct().Count() != byId.Count)
                            throw Invalid("blockIds", "Kolejność musi zawierać każdą sekcję dokładnie raz.");
                        return d with { Blocks = [.. request.BlockIds.Select(id => byId[id])] };
                    }, ct);
                    return await detail.BuildAsync(offer, ct, historical: false);
                })
            .WithName("reorderOfferBlocks");
    }

    /// <summary>
    /// Resolves the customer for a new draft. NewClient takes precedence over ClientId, and if
    /// neither is given the request is rejected with a field error on clientId.
    /// </summary>
    private static async Task<NewOfferInput> NewOfferInputAsync(CreateOfferRequest request, IClientRepository clients, CancellationToken ct)
    {
        Client? client = null;
        Investment? investment = null;
        if (request.NewClient is { } nc)
        {
            // The name is the only required field of a new client; the error is keyed as
            // newClient.name.
            new ValidationErrors()
                .AddIf(string.IsNullOrWhiteSpace(nc.Name), "newClient.name", "Podaj nazwę klienta.")
                .ThrowIfAny();
            // The investment address also becomes the client's address. An investment is created
            // only when a name or an address is given, and a missing name falls back to
            // "Inwestycja".
            client = await clients.AddAsync(new Client
            {
                Kind = nc.Kind,
                Name = nc.Name.Trim(),
                ContactPerson = Clean(nc.ContactPerson),
                Email = Clean(nc.Email),
                Phone = Clean(nc.Phone),
                Address = Clean(nc.InvestmentAddress),
                Investments = string.IsNullOrWhiteSpace(nc.InvestmentName) && string.IsNullOrWhiteSpace(nc.InvestmentAddress)
                    ? []
                    : [new Investment { Name = Clean(nc.InvestmentName) ?? "Inwestycja", Address = Clean(nc.InvestmentAddress) }],
            }, ct);
            // The client returned by AddAsync is used, and its first investment, if any, becomes
            // the offer's investment.
            investment = client.Investments.FirstOrDefault();
        }
        else if (request.ClientId is { } id)
        {
            var existing = await clients.FindAsync(id, ct)
                ?? throw Invalid("clientId", "Wybierz klienta z listy.");
            client = existing;
            // For an existing client, a new investment takes precedence over an InvestmentId. When
            // neither is sent, the offer starts without an investment.
            if (request.NewInvestment is { } ni)
                investment = await clients.AddInvestmentAsync(existing.Id, new Investment
                {
                    Name = ni.Name, Address = ni.Address, Notes = ni.Notes,
                }, ct);
            else if (request.InvestmentId is { } invId)
                investment = existing.Investments.FirstOrDefault(i => i.Id == invId)
                    ?? throw Invalid("investmentId", "Wybierz inwestycję tego klienta.");
        }
        else throw Invalid("clientId", "Wybierz klienta albo dodaj nowego.");

        // The customer snapshot copies the client record, but a non-blank contact person from the
        // request overrides the client's own.
        return new NewOfferInput
        {
            OfferType = request.OfferType,
            Title = Clean(request.Title),
            ClientId = client.Id,
            InvestmentId = investment?.Id,
            Customer = new PartySnapshot
            {
                Name = client.Name,
                ContactPerson = Clean(request.ContactPerson) ?? client.ContactPerson,
                TaxId = client.TaxId,
                Address = client.Address,
                Email = client.Email,
                Phone = client.Phone,
            },
            Investment = investment is null ? null : new InvestmentSnapshot { Name = investment.Name, Address = investment.Address },
        };
    }

    /// <summary>
    /// A version is identified by both its revision and its content hash.
    /// </summary>
    private static OfferVersion Version(OfferVersionDto dto) => new(dto.Revision, dto.ContentHash);
    /// <summary>
    /// A blank operation id is replaced by a generated one.
    /// </summary>
    private static string OperationId(string? id) => string.IsNullOrWhiteSpace(id) ? Ids.Operation() : id;
    /// <summary>
    /// Turns blank or whitespace-only text into null and trims anything else, so "  Dach  " becomes
    /// "Dach".
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Builds a validation exception with a single message for a single field.
    /// </summary>
    private static DomainValidationException Invalid(string field, string message) =>
        new(new Dictionary<string, string[]> { [field] = [message] });

    /// <summary>A stable slug of the title, numbered only when it collides.</summary>
    private static string UniqueBlockId(string title, IReadOnlyList<OfferBlock> blocks)
    {
        // The title is normalised first, and its spaces then become hyphens.
        var slug = SearchText.Normalize(title).Replace(' ', '-');
        // If the slug is empty or does not start with an ASCII letter or digit, the fallback
        // "sekcja" is used. Otherwise only ASCII letters, digits and hyphens are kept.
        slug = slug.Length == 0 || !char.IsAsciiLetterOrDigit(slug[0])
            ? "sekcja" : new string(slug.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        // The slug is capped at 40 characters, and any trailing hyphens the cut leaves are
        // removed.
        slug = slug[..Math.Min(slug.Length, 40)].TrimEnd('-');
        var candidate = slug;
        // Numbering starts at 2. Example: if the slug is zakres and both zakres and zakres-2 are
        // already taken, the id becomes zakres-3.
        for (var n = 2; blocks.Any(b => b.Id == candidate); n++)
            candidate = $"{slug}-{n}";
        return candidate;
    }
}
