/*
 * Maps the /api/products routes and the /api/reference route onto ICatalogRepository. The Mapping
 * helpers turn ProductInput into products and turn products into list items or full DTOs. Updates
 * need a record version from the client before the repository is called. The reference route
 * combines the static unit and tax-rate catalogs with category names collected from non-archived
 * products.
 */
using System.Globalization;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Units;
using LorbeZo.Local.Api.Contracts;

namespace LorbeZo.Local.Api.Endpoints;

/// <summary>
/// Catalog read/write and the reference lists that populate every dropdown.
/// </summary>
internal static class CatalogEndpoints
{
    public static void MapCatalogEndpoints(this WebApplication app)
    {
        var products = app.MapGroup("/api/products").WithTags("Catalog");

        // Every query-string filter is optional. The kind strings are parsed into enums, and each
        // parse is given its parameter name as the field name.
        products.MapGet("", async (ICatalogRepository catalog, string? q, string? kind,
                               string? itemKind, string? category, bool? incomplete,
                               bool? includeArchived, CancellationToken ct) =>
            {
                // When includeArchived is absent, archived products are excluded.
                var items = await catalog.QueryAsync(new ProductQuery
                {
                    Text = q,
                    Kind = DecimalInput.ParseEnum<ProductKind>(kind, "kind"),
                    ItemKind = DecimalInput.ParseEnum<ItemKind>(itemKind, "itemKind"),
                    Category = category,
                    IncludeArchived = includeArchived ?? false
                }, ct);

                var dtos = items.Select(Mapping.ToListItem);
                // The completeness filter runs in memory on the mapped DTOs, not in the repository
                // query. With incomplete=true it keeps items whose Complete is false. When the
                // parameter is absent, no filter is applied.
                if (incomplete is { } wantIncomplete)
                    dtos = dtos.Where(p => p.Complete != wantIncomplete);
                return dtos.ToList();
            })
            .WithName("listProducts");

        products.MapGet("/{productId}", async (string productId, ICatalogRepository catalog,
                CancellationToken ct) =>
            {
                // A missing product raises EntityNotFoundException instead of returning null.
                var product = await catalog.FindAsync(productId, ct)
                              ?? throw new EntityNotFoundException($"Nie znaleziono pozycji katalogu {productId}.");
                return Mapping.ToDto(product);
            })
            .WithName("getProduct");

        products.MapPost("", async (ProductInput input, ICatalogRepository catalog,
                CancellationToken ct) =>
            {
                // A null id marks this as a new product. The Location header is built from the id
                // of the created record.
                var created = await catalog.AddAsync(Mapping.ToProduct(input, null), ct);
                return Results.Created($"/api/products/{created.Id}", Mapping.ToDto(created));
            })
            .WithName("createProduct")
            .Produces<ProductDto>(StatusCodes.Status201Created);

        products.MapPut("/{productId}", async (string productId, ProductInput input,
                ICatalogRepository catalog, CancellationToken ct) =>
            {
                // A body without a version is rejected with a validation error keyed "version",
                // before the repository is touched.
                var version = input.Version ?? throw new DomainValidationException(
                    new Dictionary<string, string[]>
                    {
                        ["version"] = new[] { "Brak wersji rekordu — odśwież formularz." }
                    });
                // The id comes from the route, not the body, so the path decides which record is
                // updated.
                var updated = await catalog.UpdateAsync(Mapping.ToProduct(input, productId), version, ct);
                return Mapping.ToDto(updated);
            })
            .WithName("updateProduct");

        products.MapPost("/{productId}/archive", async (string productId, ArchiveRequest request,
                ICatalogRepository catalog, CancellationToken ct) =>
            {
                // The body's flag decides the direction, so this one route both archives and
                // restores.
                var archived = await catalog.SetArchivedAsync(productId, request.Archived, ct);
                return Mapping.ToDto(archived);
            })
            .WithName("archiveProduct");

        app.MapGet("/api/reference", async (ICatalogRepository catalog, CancellationToken ct) =>
            {
                // Categories are collected only from non-archived products.
                var catalogProducts = await catalog.QueryAsync(new ProductQuery { IncludeArchived = false }, ct);
                // Null categories are dropped. Distinct compares case-insensitively under the
                // current culture and keeps the first spelling it sees; for example, "Okna",
                // "okna" and null become just "Okna". The list is then sorted with Polish,
                // case-insensitive ordering.
                var categories = catalogProducts.Select(p => p.Category)
                    .OfType<string>()
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(c => c, StringComparer.Create(CultureInfo.GetCultureInfo("pl-PL"), true))
                    .ToList();

                // Units and tax rates come from the static catalogs, not from the repository.
                return new ReferenceDataResponse(
                    Units: UnitCatalog.All.Select(u =>
                        new UnitDto(u.Code, u.Symbol, u.Name, u.Kind)).ToList(),
                    TaxRates: TaxRates.All.Select(t =>
                        new TaxRateDto(t.Code, t.Label, t.Description)).ToList(),
                    Categories: categories);
            })
            .WithTags("Reference")
            .WithName("getReferenceData");
    }
}
