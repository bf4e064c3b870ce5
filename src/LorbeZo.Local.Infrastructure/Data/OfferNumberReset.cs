/*
 * Chooses the period after which offer numbering starts over, including an option never to start
 * over.
 */
namespace LorbeZo.Local.Infrastructure.Data;

public enum OfferNumberReset
{
    Yearly,
    Monthly,
    Never
}
