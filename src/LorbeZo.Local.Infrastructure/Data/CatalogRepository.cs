/*
 * Stores catalogue products in SQLite through EF Core and keeps the FTS5 table product_search
 * matching them. Each method opens its own context from the factory. The writes that change
 * searchable text, AddAsync and UpdateAsync, save the product and then rewrite its search row
 * inside one transaction, so both commit or neither does. Reads come two ways. QueryAsync filters
 * columns in SQL and matches words in memory. SearchAsync and SearchAnyWordAsync rank rows with
 * bm25 in SQL and then load the matched products, keeping rank order.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Infrastructure.Data;

/// <summary>EF Core persistence for the product catalogue, with its full-text index <c>product_search</c>.</summary>
/// <remarks>
/// The FTS5 table lives outside the EF model (created by the initial migration); every write of a product
/// refreshes its row through <see cref="UpsertSearchRowAsync"/>, also from imports, merges and sync.
/// </remarks>
public sealed class CatalogRepository : ICatalogRepository
{
    /// <summary>
    /// Every call creates and disposes its own short-lived context, so no tracked entities are
    /// shared between methods or calls.
    /// </summary>
    private readonly IDbContextFactory<LorbeZoDbContext> _factory;
    /// <summary>
    /// Supplies each CreatedAt, UpdatedAt and ArchivedAt, taken as a UTC DateTime.
    /// </summary>
    private readonly TimeProvider _clock;

    public CatalogRepository(IDbContextFactory<LorbeZoDbContext> factory, TimeProvider clock)
    {
        _factory = factory;
        _clock = clock;
    }

    public async Task<Product?> FindAsync(string productId, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var product = await db.Products.AsNoTracking().Include(p => p.Parameters)
            .FirstOrDefaultAsync(p => p.Id == productId, cancellationToken);
        // A direct id match wins, and archived products are returned as well, since no Archived
        // filter applies in this method.
        if (product is not null)
        {
            return product;
        }

        // A merged product's old id still resolves to the survivor.
        var alias = await db.ProductIdAliases.AsNoTracking()
            .FirstOrDefaultAsync(a => a.AliasId == productId, cancellationToken);
        // Only one alias hop is followed. An alias whose ProductId names no existing product
        // yields null.
        return alias is null
            ? null
            : await db.Products.AsNoTracking().Include(p => p.Parameters)
                .FirstOrDefaultAsync(p => p.Id == alias.ProductId, cancellationToken);
    }

    public async Task<IReadOnlyList<Product>> QueryAsync(ProductQuery query, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var products = db.Products.AsNoTracking().Include(p => p.Parameters).AsQueryable();
        if (!query.IncludeArchived)
        {
            products = products.Where(p => !p.Archived);
        }

        if (query.Kind is { } kind)
        {
            products = products.Where(p => p.Kind == kind);
        }

        if (query.ItemKind is { } itemKind)
        {
            products = products.Where(p => p.ItemKind == itemKind);
        }

        if (!string.IsNullOrWhiteSpace(query.Category))
        {
            products = products.Where(p => p.Category == query.Category);
        }

        // Limit is applied only after the in-memory word match, so it counts matching products. No
        // ORDER BY is set, so the order is whatever the database returns.
        var all = await products.ToListAsync(cancellationToken);
        // RemoveEmptyEntries makes a blank or null-normalised text yield zero words, which the
        // filter below treats as match-all.
        var words = SearchText.Normalize(query.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A product passes when every word is an ordinal substring of its haystack, so matching is
        // by substring and not by whole token. Haystack(p) is built once per product, not once per
        // word.
        return all
            .Where(p => words.Length == 0 || words.All(Haystack(p).Contains))
            .Take(query.Limit)
            .ToList();
    }

    /// <summary>
    /// The fields are joined with single spaces, and null fields become empty strings. Unlike the
    /// FTS row, the haystack leaves out the description, the variant and the parameters.
    /// </summary>
    private static string Haystack(Product p) => SearchText.Normalize(string.Join(' ',
        p.Name, p.Sku, p.Ean, p.SupplierCode, p.Manufacturer, p.Category, p.Tags));

    public Task<IReadOnlyList<ProductSearchHit>> SearchAsync(string text, int limit, CancellationToken cancellationToken)
        => SearchFtsAsync(SearchText.ToFtsQuery(text), limit, cancellationToken);

    public Task<IReadOnlyList<ProductSearchHit>> SearchAnyWordAsync(string text, int limit, CancellationToken cancellationToken)
        => SearchFtsAsync(SearchText.ToAnyWordQuery(text), limit, cancellationToken);

    /// <summary>
    /// The two public searches differ only in the MATCH query they build. A null query returns an
    /// empty list before any connection is opened.
    /// </summary>
    private async Task<IReadOnlyList<ProductSearchHit>> SearchFtsAsync(string? query, int limit, CancellationToken cancellationToken)
    {
        if (query is null)
        {
            return [];
        }

        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // The raw command runs on the context's own connection, which is opened here. Because it
        // is already open, the EF query below reuses it rather than opening and closing its own.
        var connection = db.Database.GetDbConnection();
        await connection.OpenAsync(cancellationToken);

        var ranks = new List<(string Id, double Rank)>();
        // bm25 weights follow the column order product_id, name, codes, category, description,
        // extra, so a hit in name weighs 10 and a hit in extra weighs 1. bm25 gives lower scores
        // to better matches, so ascending ORDER BY puts the best first. The subquery keeps
        // archived products out.
        await using (var command = connection.CreateCommand())
        {
            // Any-word queries rank by how many words a row holds: bm25 adds up per matched term.
            command.CommandText = """
                SELECT product_id, bm25(product_search, 0, 10.0, 6.0, 2.0, 4.0, 1.0) AS rank
                FROM product_search
                WHERE product_search MATCH $q
                  AND product_id IN (SELECT Id FROM products WHERE Archived = 0)
                ORDER BY rank
                LIMIT $limit
                """;
            // Both the query and the limit are bound as parameters. The FTS query syntax itself
            // comes from SearchText.
            command.Parameters.Add(new SqliteParameter("$q", query));
            command.Parameters.Add(new SqliteParameter("$limit", limit));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                ranks.Add((reader.GetString(0), reader.GetDouble(1)));
            }
        }

        // All products are loaded in one IN query. Rank order is kept by walking ranks rather than
        // the dictionary. Search rows whose product no longer exists are dropped, so fewer hits
        // than limit can come back.
        var ids = ranks.Select(r => r.Id).ToList();
        var products = await db.Products.AsNoTracking().Include(p => p.Parameters)
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, cancellationToken);
        return ranks
            .Where(r => products.ContainsKey(r.Id))
            .Select(r => new ProductSearchHit(products[r.Id], r.Rank))
            .ToList();
    }

    /// <summary>
    /// A new product starts at Version 1 and keeps a caller-supplied Id when one is set.
    /// </summary>
    public async Task<Product> AddAsync(Product product, CancellationToken cancellationToken)
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        product.Id = string.IsNullOrEmpty(product.Id) ? Ids.Product() : product.Id;
        product.Version = 1;
        product.CreatedAt = now;
        product.UpdatedAt = now;
        // Parameters are renumbered before validation, so the rules check them in the order they
        // will be stored. Validation precedes all database work.
        product.Parameters = Renumber(product.Id, product.Parameters);
        ProductRules.Validate(product);

        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        db.Products.Add(product);
        // The EF save runs first, and then the FTS insert runs in the same transaction. If either
        // fails, tx is disposed uncommitted and both writes roll back.
        await db.SaveChangesAsync(cancellationToken);
        await UpsertSearchRowAsync(db, product, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return product;
    }

    /// <summary>
    /// Uses optimistic concurrency: expectedVersion must equal the stored Version. Example: two
    /// editors both read Version 3. The first save stores 4, and the second save then throws
    /// ConcurrencyConflictException.
    /// </summary>
    public async Task<Product> UpdateAsync(Product product, int expectedVersion, CancellationToken cancellationToken)
    {
        ProductRules.Validate(product);
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        var existing = await db.Products.Include(p => p.Parameters)
            .FirstOrDefaultAsync(p => p.Id == product.Id, cancellationToken)
            ?? throw new EntityNotFoundException("Nie znaleziono pozycji katalogu " + product.Id + ".");
        if (existing.Version != expectedVersion)
        {
            throw new ConcurrencyConflictException("Pozycję katalogu zmieniono w międzyczasie. Odśwież ją i zapisz ponownie.");
        }

        // Id, CreatedAt, Archived and ArchivedAt are not copied, so an update leaves them as
        // stored.
        existing.Kind = product.Kind;
        existing.ItemKind = product.ItemKind;
        existing.Name = product.Name;
        existing.Sku = product.Sku;
        existing.Ean = product.Ean;
        existing.Manufacturer = product.Manufacturer;
        existing.SupplierCode = product.SupplierCode;
        existing.Category = product.Category;
        existing.Variant = product.Variant;
        existing.Unit = product.Unit;
        existing.ClientDescription = product.ClientDescription;
        existing.Tags = product.Tags;
        existing.PriceType = product.PriceType;
        existing.SalePriceNet = product.SalePriceNet;
        existing.PurchasePriceNet = product.PurchasePriceNet;
        existing.Currency = product.Currency;
        existing.TaxCode = product.TaxCode;
        existing.PriceDate = product.PriceDate;
        existing.PriceSource = product.PriceSource;
        existing.Packaging = product.Packaging;
        existing.AiHints = product.AiHints;
        // The old parameter rows are deleted and fresh ones are inserted with new Order values,
        // rather than being matched up one by one.
        db.ProductParameters.RemoveRange(existing.Parameters);
        existing.Parameters = Renumber(existing.Id, product.Parameters);
        existing.UpdatedAt = _clock.GetUtcNow().UtcDateTime;
        existing.Version = expectedVersion + 1;
        await db.SaveChangesAsync(cancellationToken);
        await UpsertSearchRowAsync(db, existing, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return existing;
    }

    /// <summary>
    /// This method has no version check, no Version bump, no transaction and no search-row rewrite.
    /// Search hides archived products through the Archived = 0 subquery in SearchFtsAsync.
    /// </summary>
    public async Task<Product> SetArchivedAsync(string productId, bool archived, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var product = await db.Products.Include(p => p.Parameters)
            .FirstOrDefaultAsync(p => p.Id == productId, cancellationToken)
            ?? throw new EntityNotFoundException("Nie znaleziono pozycji katalogu " + productId + ".");
        var now = _clock.GetUtcNow().UtcDateTime;
        product.Archived = archived;
        // Unarchiving clears ArchivedAt, while UpdatedAt moves in both directions.
        product.ArchivedAt = archived ? now : null;
        product.UpdatedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        return product;
    }

    /// <summary>Replaces the product's row in <c>product_search</c>, inside the caller's transaction.</summary>
    public static async Task UpsertSearchRowAsync(LorbeZoDbContext db, Product product, CancellationToken cancellationToken)
    {
        // FTS5 has no key on product_id, so replacing a row means deleting and then inserting.
        // Without the delete, a second row would duplicate the product's hits.
        await DeleteSearchRowAsync(db, product.Id, cancellationToken);
        var name = SearchText.Normalize(product.Name);
        var codes = SearchText.Normalize(string.Join(' ', product.Sku, product.SupplierCode, product.Ean));
        var category = SearchText.Normalize(product.Category);
        var description = SearchText.Normalize(product.ClientDescription);
        // extra holds the manufacturer, the variant, the tags and each parameter as name, value
        // and unit. The product's Parameters must therefore be populated for them to be
        // searchable.
        var extra = SearchText.Normalize(string.Join(' ',
            new[] { product.Manufacturer, product.Variant, product.Tags }
                .Concat(product.Parameters.Select(p => p.Name + " " + p.Value + " " + p.Unit))));
        // The interpolated values become SQL parameters, not concatenated text. This runs inside
        // whatever transaction the context currently holds.
        await db.Database.ExecuteSqlAsync(
            $"INSERT INTO product_search (product_id, name, codes, category, description, extra) VALUES ({product.Id}, {name}, {codes}, {category}, {description}, {extra})",
            cancellationToken);
    }

    /// <summary>Removes the product's row from <c>product_search</c>.</summary>
    public static async Task DeleteSearchRowAsync(LorbeZoDbContext db, string productId, CancellationToken cancellationToken)
    {
        await db.Database.ExecuteSqlAsync($"DELETE FROM product_search WHERE product_id = {productId}", cancellationToken);
    }

    /// <summary>
    /// Builds new parameter objects numbered by list position. For example, [A, B, C] get Order 0,
    /// 1 and 2. An empty input yields an empty list.
    /// </summary>
    private static List<ProductParameter> Renumber(string productId, IEnumerable<ProductParameter> parameters) =>
        parameters.Select((p, i) => new ProductParameter
        {
            ProductId = productId,
            Name = p.Name,
            Value = p.Value,
            Unit = p.Unit,
            Order = i,
        }).ToList();
}
