using LorbeZo.Local.Core.Documents;

namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// Wire shape for <see cref="Core.Pricing.OfferTotals"/> — the derived totals
/// section of the offer payload. One
/// <see cref="VatLineDto"/> per distinct VAT rate, with net and VAT
/// summed across lines — no money ever crosses the wire as a float.
/// </summary>
/// <param name="Net">Sum of all lines' net, as a %.2f decimal string.</param>
/// <param name="Vat">One entry per distinct VAT rate, aggregated.</param>
/// <param name="VatTotal">Sum of all VAT, as a %.2f decimal string.</param>
/// <param name="Gross">Net plus VAT, as a %.2f decimal string.</param>
/// <param name="VatToConfirm">
/// True when any line carries the to-confirm VAT code and its rate
/// still has to be confirmed.
/// </param>
/// <param name="LinesToReview">
/// Count of lines that carry a review note — a distinct review signal
/// from <paramref name="VatToConfirm"/>.
/// </param>
public sealed record TotalsDto(
    string Net,
    IReadOnlyList<VatLineDto> Vat,
    string VatTotal,
    string Gross,
    bool VatToConfirm,
    int LinesToReview = 0);
