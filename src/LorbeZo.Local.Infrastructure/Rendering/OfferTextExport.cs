/*
 * Exports a PublicOffer as Markdown (CleanMarkdown) or plain text (PlainText), both in the same
 * order. That order is title, number and dates, customer, seller, the content blocks, then payment
 * terms. Each block marked as a pricing table is followed by the offer lines and totals. Markdown
 * output escapes offer fields but passes block Markdown through as written. Plain output flattens
 * blocks with Markdig. Both outputs end with line endings normalized to "\n".
 */
using System.Globalization;
using System.Text;
using Markdig;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Infrastructure.Rendering;

public static class OfferTextExport
{
    /// <summary>
    /// Polish culture formats quantities and discount percentages with a comma decimal separator;
    /// dates use invariant culture instead.
    /// </summary>
    private static readonly CultureInfo Pl = CultureInfo.GetCultureInfo("pl-PL");

    public static string CleanMarkdown(PublicOffer offer)
    {
        var sb = new StringBuilder();
        // A missing title falls back to "Oferta " plus the offer number.
        sb.Append("# ").AppendLine(Escape(offer.Title ?? "Oferta " + offer.Number)).AppendLine();
        sb.Append("Oferta nr ").Append(offer.Number).Append(" · data ").Append(Date(offer.IssueDate));
        if (offer.ValidUntil is { } valid) sb.Append(" · ważna do ").Append(Date(valid));
        sb.AppendLine().AppendLine();

        sb.Append("**Dla:** ")
            .AppendLine(Escape(Join(offer.Customer.Name, offer.Customer.Address, offer.Investment is { } inv ? "inwestycja: " + Join(inv.Name, inv.Address) : null)));
        sb.AppendLine();
        sb.Append("**Przygotował(a):** ")
            .AppendLine(Escape(Join(offer.Seller.PersonName, offer.Seller.PersonRole, offer.Seller.CompanyName, offer.Seller.Phone, offer.Seller.Email)));

        foreach (var block in offer.Blocks)
        {
            // Each pricing block emits the full table and totals, so two such blocks repeat them.
            if (block.IsPricingTable)
            {
                // Blok wyceny bez wlasnej tresci dostaje naglowek „Wycena”.
                sb.AppendLine().AppendLine(block.Markdown.Trim().Length > 0 ? block.Markdown.Trim() : "## Wycena").AppendLine();
                AppendPricingTable(sb, offer);
            }
            else if (block.Markdown.Trim().Length > 0) sb.AppendLine().AppendLine(block.Markdown.Trim());
        }

        if (offer.PaymentTerms is { } terms) sb.AppendLine().AppendLine("## Płatność").AppendLine().AppendLine(Escape(terms));
        // AppendLine writes the platform newline, so the replace makes the output identical on
        // every OS.
        return sb.ToString().Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    public static string PlainText(PublicOffer offer)
    {
        var sb = new StringBuilder();
        sb.AppendLine(offer.Title ?? "Oferta " + offer.Number);
        sb.Append("Oferta nr ").Append(offer.Number).Append(", data ").Append(Date(offer.IssueDate));
        if (offer.ValidUntil is { } valid) sb.Append(", ważna do ").Append(Date(valid));
        sb.AppendLine().AppendLine();
        sb.Append("Dla: ").AppendLine(Join(offer.Customer.Name, offer.Customer.Address, offer.Investment is { } inv ? "inwestycja: " + Join(inv.Name, inv.Address) : null));
        sb.Append("Przygotował(a): ").AppendLine(Join(offer.Seller.PersonName, offer.Seller.PersonRole, offer.Seller.CompanyName, offer.Seller.Phone, offer.Seller.Email));

        foreach (var block in offer.Blocks)
        {
            if (block.IsPricingTable)
            {
                // A non-empty heading block is flattened to text; an empty one gets the plain
                // heading "Wycena".
                sb.AppendLine().AppendLine(block.Markdown.Trim().Length > 0 ? Markdig.Markdown.ToPlainText(block.Markdown, Pipeline).Trim() : "Wycena");
                foreach (var line in offer.Lines)
                {
                    sb.Append(line.Position).Append(". ").Append(line.Name).Append(" — ")
                        .Append(Quantity(line.Quantity)).Append(' ').Append(line.Unit).Append(" × ")
                        .Append(line.PriceType == PriceType.From ? "od " : "")
                        .Append(OfferHtmlRenderer.Money(line.UnitPriceNet, offer.Currency));
                    // Discount is a fraction: 0.125 becomes "12,5%", and zero discounts are left
                    // out of the line.
                    if (line.DiscountRate != 0)
                        sb.Append(", rabat ").Append((line.DiscountRate * 100).ToString("0.##", Pl)).Append('%');
                    sb.Append(" = ").Append(OfferHtmlRenderer.Money(line.Net, offer.Currency)).Append(" netto (VAT ").Append(line.TaxLabel).AppendLine(")");
                }
                AppendTotals(sb, offer, plain: true);
            }
            else if (block.Markdown.Trim().Length > 0) sb.AppendLine().AppendLine(Markdig.Markdown.ToPlainText(block.Markdown, Pipeline).Trim());
        }

        if (offer.PaymentTerms is { } terms) sb.AppendLine().AppendLine("Płatność").AppendLine(terms);
        return sb.ToString().Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    private static void AppendPricingTable(StringBuilder sb, PublicOffer offer)
    {
        // The discount column appears only when some line has a non-zero discount. The header,
        // separator and every row must agree on it, or the pipe table breaks.
        var hasDiscount = offer.Lines.Any(l => l.DiscountRate != 0);
        sb.Append("| Lp. | Pozycja | Ilość | J.m. | Cena netto |").Append(hasDiscount ? " Rabat |" : "").AppendLine(" VAT | Wartość netto |");
        sb.Append("| ---: | --- | ---: | --- | ---: |").Append(hasDiscount ? " ---: |" : "").AppendLine(" ---: | ---: |");
        foreach (var line in offer.Lines)
        {
            // Cell turns "<" into "&lt;" and then restores "&lt;br>", so this joining break still
            // renders as a line break.
            var name = line.Description is { } desc ? line.Name + "<br>" + desc : line.Name;
            sb.Append("| ").Append(line.Position).Append(" | ").Append(Cell(name)).Append(" | ")
                .Append(Quantity(line.Quantity)).Append(" | ").Append(Cell(line.Unit)).Append(" | ")
                .Append(line.PriceType == PriceType.From ? "od " : "").Append(OfferHtmlRenderer.Money(line.UnitPriceNet, offer.Currency)).Append(" |");
            if (hasDiscount) sb.Append(' ').Append(line.DiscountRate == 0 ? "—" : (line.DiscountRate * 100).ToString("0.##", Pl) + "%").Append(" |");
            sb.Append(' ').Append(line.TaxLabel).Append(" | ").Append(OfferHtmlRenderer.Money(line.Net, offer.Currency)).AppendLine(" |");
        }

        // A blank line ends the table, so the totals list is not read as another row.
        sb.AppendLine();
        AppendTotals(sb, offer, plain: false);
    }

    private static void AppendTotals(StringBuilder sb, PublicOffer offer, bool plain)
    {
        // Markdown output uses bullets and a bold gross total; plain output uses neither.
        var b = plain ? "" : "**";
        sb.Append(plain ? "" : "- ").Append("Razem netto: ").AppendLine(OfferHtmlRenderer.Money(offer.Totals.Net, offer.Currency));
        foreach (var group in offer.Totals.Vat)
            sb.Append(plain ? "" : "- ").Append("VAT ").Append(group.Label).Append(": ").AppendLine(OfferHtmlRenderer.Money(group.Vat, offer.Currency));
        sb.Append(plain ? "" : "- ").Append(b).Append("Razem brutto: ").Append(OfferHtmlRenderer.Money(offer.Totals.Gross, offer.Currency)).AppendLine(b);
    }

    private static string Join(params string?[] parts) => string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    /// <summary>
    /// For example 1234.5 gives "1 234,5", using pl-PL's group separator, with at most three
    /// decimals.
    /// </summary>
    private static string Quantity(decimal value) => value.ToString("#,0.###", Pl);
    /// <summary>
    /// Dates are a zero-padded day, month and four-digit year separated by dots.
    /// </summary>
    private static string Date(DateOnly date) => date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// The backslash is escaped first, so backslashes added for later characters are not doubled.
    /// "&lt;" becomes an entity so it is not read as HTML.
    /// </summary>
    private static string Escape(string text) => text
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("*", "\\*", StringComparison.Ordinal)
        .Replace("_", "\\_", StringComparison.Ordinal)
        .Replace("[", "\\[", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal);

    /// <summary>
    /// Pipes are escaped and line breaks turned into spaces, because a table row must stay on one
    /// line.
    /// </summary>
    private static string Cell(string text) => Escape(text).Replace("|", "\\|", StringComparison.Ordinal)
        .ReplaceLineEndings(" ").Replace("&lt;br>", "<br>", StringComparison.Ordinal);

    /// <summary>
    /// Used only by PlainText to flatten block Markdown; HTML is disabled and pipe tables and extra
    /// emphasis are recognized.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables().UseEmphasisExtras().DisableHtml().Build();
}
