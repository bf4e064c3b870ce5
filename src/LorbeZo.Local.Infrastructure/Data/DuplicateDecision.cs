/*
 * Two-way choice that marks a suspected duplicate pair as one product or as separate products.
 */
namespace LorbeZo.Local.Infrastructure.Data;

public enum DuplicateDecision
{
    SameProduct,
    DifferentProducts
}
