namespace LorbeZo.Local.Core.Catalog;

/// <summary>
/// The price list, stored plainly on the client (ADR-002). An offer's lines read names, prices and
/// unit classes from it and keep a copy as the offer is made, so that an old offer reproduces what
/// was on it.
/// </summary>
public interface ICatalogRepository
{
    /// <summary>Returns the stored product, or <c>null</c> when there is none.</summary>
    Task<Product?> FindAsync(string productId, CancellationToken cancellationToken);

    /// <summary>Products matching <paramref name="query"/> on what was asked, without deciding the order.</summary>
    Task<IReadOnlyList<Product>> QueryAsync(ProductQuery query, CancellationToken cancellationToken);

    /// <summary>Products whose name contains <paramref name="text"/>, at most <paramref name="limit"/> of them.</summary>
    Task<IReadOnlyList<ProductSearchHit>> SearchAsync(string text, int limit, CancellationToken cancellationToken);

    /// <summary>
    /// The same search, but a product is kept when <i>any</i> of the words in <paramref name="text"/> is
    /// in its name. One word among them is enough. Ranked by how many words it contains.
    /// </summary>
    Task<IReadOnlyList<ProductSearchHit>> SearchAnyWordAsync(
        string text, int limit, CancellationToken cancellationToken);

    /// <summary>Adds a product under its id, revision 1.</summary>
    Task<Product> AddAsync(Product product, CancellationToken cancellationToken);

    /// <summary>
    /// Saves a changed product as its next revision, refused when the one on disk is not
    /// <paramref name="expectedVersion"/> — so a second save never lands silently on top of
    /// another (ADR-033).
    /// </summary>
    Task<Product> UpdateAsync(Product product, int expectedVersion, CancellationToken cancellationToken);

    /// <summary>Takes a product off the active list or puts it back without touching its revision.</summary>
    Task<Product> SetArchivedAsync(string productId, bool archived, CancellationToken cancellationToken);
}
