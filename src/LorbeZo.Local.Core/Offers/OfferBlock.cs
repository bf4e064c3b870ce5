namespace LorbeZo.Local.Core.Offers;

/// <summary>
/// One fragment of an offer document. The raw markdown is carried along for round tripping
/// and editing.
/// </summary>
/// <param name="Id">The block's id.</param>
/// <param name="Type">The block's type.</param>
/// <param name="Markdown">The block's markdown body.</param>
public sealed record OfferBlock(string Id, string Type, string Markdown)
{
    /// <summary>
    /// The block carrying the rendered price tables. Only <see cref="Type"/> says so.
    /// </summary>
    public const string PricingTableType = "pricing-table";

    /// <summary>
    /// <see langword="true"/> when the block travels with the document but is not shown.
    /// </summary>
    public bool Hidden { get; init; }

    /// <summary>
    /// <see langword="true"/> when the block starts on a fresh page when the document is printed.
    /// </summary>
    public bool PageBreakBefore { get; init; }

    /// <summary>
    /// <see langword="true"/> for <see cref="PricingTableType"/>.
    /// </summary>
    public bool IsPricingTable => Type == PricingTableType;
}
