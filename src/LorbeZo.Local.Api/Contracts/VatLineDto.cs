/*
 * Record pairing a tax code and label with net and VAT amounts kept as strings.
 */
namespace LorbeZo.Local.Api.Contracts;

public sealed record VatLineDto(string TaxCode, string Label, string Net, string Vat);
