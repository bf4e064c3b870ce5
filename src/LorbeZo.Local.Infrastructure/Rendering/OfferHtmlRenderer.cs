/*
 * Turns a public offer and a brand profile into one self-contained HTML string with embedded CSS,
 * meant to be opened and printed from a browser. Render writes the head and styles, then the
 * header, the two party boxes, each content block, the payment terms and an optional seller card,
 * in that order. Small Append helpers all write into the same StringBuilder. The block flagged as
 * the pricing table also receives the line-item table and totals from AppendPricing. Optional
 * preview marks add extra CSS and data-proposals attributes to blocks, pricing rows and the
 * payment section.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Markdig;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Infrastructure.Rendering;

/// <summary>
/// Rendering backend: the public offer model becomes print-ready
/// HTML/CSS with repeated table headers, page numbering in print footers, page breaks around
/// pricing and all monetary formatting. Deterministic and needs no browser; the generated file
/// opens and prints in any browser (no-install path). Template blocks are rendered
/// from Markdown.
/// </summary>
public static class OfferHtmlRenderer
{
    /// <summary>
    /// Polish culture used for amounts, quantities, percentages and culture-aware uppercasing of
    /// initials, so the output does not follow the current thread culture.
    /// </summary>
    private static readonly CultureInfo Pl = new("pl-PL");
    /// <summary>
    /// Built once and shared by every Markdown conversion; the advanced extensions let template
    /// Markdown use features such as pipe tables.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
    /// <summary>
    /// Placed between an amount and its currency so that the two never wrap onto separate lines.
    /// </summary>
    private static readonly string Nbsp = ((char)0x00A0).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Fixed display order of kind groups in the pricing table; groups follow this order whatever
    /// order the lines have in the offer.
    /// </summary>
    private static readonly ItemKind[] KindOrder =
    [
        ItemKind.Material, ItemKind.Labor, ItemKind.Equipment, ItemKind.Transport, ItemKind.Fee,
    ];

    /// <summary>
    /// Preview-only styles, added only when Render receives marks: marked sections get an outline
    /// and a "Z materiałów" badge through ::before, and marked table rows get a tinted background.
    /// </summary>
    private const string MarksCss =
        ".ob-mark{outline:2px solid #0B6E64;outline-offset:4px;border-radius:2px}" +
        "section.ob-mark::before{content:\"Z materiałów\";display:inline-block;margin-bottom:4px;padding:1px 6px;border-radius:4px;background:#E3F2EF;color:#0A4F48;font:600 11px/1.5 sans-serif}" +
        "tr.ob-mark>td{background:#E3F2EF}" +
        ".ob-focus{outline:3px solid #B45309;outline-offset:4px}";

    /// <summary>
    /// Polish group heading for each kind; anything other than the first four kinds falls to
    /// "Opłaty". The label is also reused, lowercased, in subtotal rows.
    /// </summary>
    public static string KindLabel(ItemKind kind) => kind switch
    {
        ItemKind.Material => "Materiały",
        ItemKind.Labor => "Robocizna",
        ItemKind.Equipment => "Sprzęt",
        ItemKind.Transport => "Transport",
        _ => "Opłaty",
    };

    /// <summary>
    /// marks is null for the normal document; when given, its Blocks and Lines maps are looked up
    /// by block id and line position, and a hit adds the ob-mark class plus a data-proposals
    /// attribute.
    /// </summary>
    public static string Render(PublicOffer offer, BrandProfile brand, PreviewMarks? marks = null)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"pl\"><head><meta charset=\"utf-8\">");
        sb.Append("<title>").Append(E(offer.Number)).Append("</title>");
        sb.Append("<style>");
        // When EmbedFonts is false no font-face rules are written, so the families used in Css
        // rely on fonts present where the file is opened.
        if (brand.EmbedFonts)
        {
            sb.Append(DocumentFontFaces.Css(brand.Fonts));
        }

        sb.Append(Css(brand, offer));
        if (marks is not null)
        {
            sb.Append(MarksCss);
        }

        sb.Append("</style></head><body>");

        AppendHeader(sb, offer, brand);

        if (offer.Title is not null)
        {
            sb.Append("<h1>").Append(E(offer.Title)).Append("</h1>");
        }

        // Customer and seller boxes share one flex section, which the CSS keeps from splitting
        // across pages.
        sb.Append("<section class=\"parties\">");
        AppendCustomer(sb, offer);
        AppendSeller(sb, offer.Seller);
        sb.Append("</section>");

        foreach (var block in offer.Blocks)
        {
            // Null when marks is null or has no entry for this block id, which leaves the section
            // without the mark class and attribute.
            var proposals = marks?.Blocks.GetValueOrDefault(block.Id);
            sb.Append("<section class=\"block")
                .Append(block.PageBreakBefore ? " page-break" : "")
                .Append(proposals is null ? "" : " ob-mark")
                .Append("\" data-block=\"").Append(E(block.Id)).Append('"')
                .Append(MarkAttribute(proposals)).Append('>');
            // A pricing block keeps its Markdown as intro text; if that is empty, a default
            // "Wycena" heading is written instead. A non-pricing block with empty Markdown still
            // produces an empty section.
            if (block.IsPricingTable)
            {
                sb.Append(block.Markdown.Length > 0 ? Markdown.ToHtml(block.Markdown, Pipeline) : "<h2>Wycena</h2>");
                AppendPricing(sb, offer, brand.GroupPricingByKind, marks);
            }
            else if (block.Markdown.Length > 0)
            {
                sb.Append(Markdown.ToHtml(block.Markdown, Pipeline));
            }

            sb.Append("</section>");
        }

        if (offer.PaymentTerms is { } payment)
        {
            // An empty payment list counts as no marks, so the section gets ob-mark only when at
            // least one proposal id is present.
            var paymentProposals = marks?.Payment is { Count: > 0 } ids ? ids : null;
            sb.Append("<section class=\"payment").Append(paymentProposals is null ? "" : " ob-mark").Append('"')
                .Append(MarkAttribute(paymentProposals))
                .Append("><h2>Płatność</h2><p>").Append(E(payment)).Append("</p></section>");
        }

        if (brand.SellerCard is { } card)
        {
            AppendSellerCard(sb, card);
        }

        sb.Append("</body></html>");
        return sb.ToString();
    }

    private static void AppendHeader(StringBuilder sb, PublicOffer offer, BrandProfile brand)
    {
        // Any layout other than Center or Band gets the "left" class.
        var layout = brand.Header switch
        {
            HeaderLayout.Center => "center",
            HeaderLayout.Band => "band",
            _ => "left",
        };
        sb.Append("<header class=\"doc-header ").Append(layout).Append("\"><div class=\"brand\">");
        if (brand.LogoDataUri is { } logo)
        {
            // A user-supplied logo keeps its proportions in a height-capped box.
            sb.Append("<img class=\"logo\" alt=\"Logo ").Append(E(brand.CompanyName))
              .Append("\" src=\"").Append(E(logo)).Append("\">");
        }
        else
        {
            // No logo is a supported state: a one-letter mark closes the gap it used to leave.
            var mark = brand.CompanyName.Trim() is { Length: > 0 } name ? char.ToUpper(name[0], Pl).ToString() : "?";
            // The mark is the first character of the trimmed company name, uppercased with Polish
            // rules, so a name starting with "ł" gives "Ł"; a blank name gives "?".
            sb.Append("<span class=\"logo-mark\" aria-hidden=\"true\">").Append(E(mark)).Append("</span>");
        }
        sb.Append("<div class=\"company-block\"><div class=\"company\">").Append(E(brand.CompanyName)).Append("</div>");
        if (brand.Tagline is { } tagline)
        {
            sb.Append("<div class=\"tagline\">").Append(E(tagline)).Append("</div>");
        }

        sb.Append("</div></div>");

        // Both dates go through Date, so they always read as dd.MM.yyyy; the "Ważna do" pair is
        // left out when the offer has no validity date.
        sb.Append("<dl class=\"doc-meta\"><dt>Oferta nr</dt><dd class=\"number\">").Append(E(offer.Number)).Append("</dd>");
        sb.Append("<dt>Data</dt><dd>").Append(Date(offer.IssueDate)).Append("</dd>");
        if (offer.ValidUntil is { } validUntil)
        {
            sb.Append("<dt>Ważna do</dt><dd>").Append(Date(validUntil)).Append("</dd>");
        }

        sb.Append("</dl></header>");
    }

    private static void AppendCustomer(StringBuilder sb, PublicOffer offer)
    {
        var c = offer.Customer;
        sb.Append("<div class=\"party\"><div class=\"label\">Dla</div>");
        sb.Append("<div class=\"name\">").Append(E(c.Name)).Append("</div>");
        // Any of these may be null, and AppendLine drops null or blank entries, so missing contact
        // data leaves no empty rows. The contact person is skipped when it equals the customer
        // name, and the "NIP " prefix is added only when a tax id exists.
        foreach (var line in new[]
        {
            c.ContactPerson is { } person && person != c.Name ? person : null,
            c.Address,
            c.TaxId is { } nip ? "NIP " + nip : null,
            c.Email, c.Phone,
        })
        {
            AppendLine(sb, line);
        }

        if (offer.Investment is { } investment)
        {
            sb.Append("<div class=\"investment\">Inwestycja: ").Append(E(investment.Name));
            // The investment address is printed only when it differs from the customer address, so
            // the same address does not appear twice in one box.
            if (investment.Address is { } address && address != c.Address)
            {
                sb.Append(", ").Append(E(address));
            }

            sb.Append("</div>");
        }

        sb.Append("</div>");
    }

    private static void AppendSeller(StringBuilder sb, PublicSeller s)
    {
        sb.Append("<div class=\"party\"><div class=\"label\">Przygotował(a)</div>");
        // The heading shows the person when one is set, otherwise the company; with a person, the
        // next line gives role and company, e.g. role "Kierownik" yields "Kierownik, " followed by
        // the company name.
        sb.Append("<div class=\"name\">").Append(E(s.PersonName ?? s.CompanyName)).Append("</div>");
        if (s.PersonName is not null)
        {
            AppendLine(sb, s.PersonRole is { } role ? role + ", " + s.CompanyName : s.CompanyName);
        }

        foreach (var line in new[] { s.Email, s.Phone })
        {
            AppendLine(sb, line);
        }

        sb.Append("</div>");
    }

    private static void AppendSellerCard(StringBuilder sb, SellerCard card)
    {
        sb.Append("<aside class=\"seller-card\">");
        if (card.PhotoDataUri is { } photo)
        {
            sb.Append("<img class=\"seller-photo\" alt=\"\" src=\"").Append(E(photo)).Append("\">");
        }
        else
        {
            // No photo: initials on the brand color stand in for one.
            var initials = string.Concat(card.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Take(2).Select(p => char.ToUpper(p[0], Pl)));
            // Initials are the uppercased first letters of at most two space-separated words of
            // the name, e.g. "ab cd ef" gives "AC"; a blank name gives an empty span.
            sb.Append("<span class=\"seller-initials\" aria-hidden=\"true\">").Append(E(initials)).Append("</span>");
        }

        sb.Append("<div><div class=\"seller-name\">").Append(E(card.Name)).Append("</div>");
        // Role and company, then phone and email, are each joined with " · " after blank parts are
        // dropped; when both parts are blank the joined text is empty and AppendLine writes
        // nothing.
        AppendLine(sb, string.Join(" · ", new[] { card.Role, card.CompanyName }.Where(v => !string.IsNullOrWhiteSpace(v))));
        AppendLine(sb, string.Join(" · ", new[] { card.Phone is { } p ? "tel. " + p : null, card.Email }.Where(v => !string.IsNullOrWhiteSpace(v))));
        if (card.Link is { } link && link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var shown = link[8..].TrimEnd('/');
            sb.Append("<div><a href=\"").Append(E(link)).Append("\">").Append(E(shown)).Append("</a></div>");
        }

        sb.Append("</div></aside>");
    }

    /// <summary>
    /// Shared by the party and card helpers: writes one encoded div and skips null, empty or
    /// whitespace-only text.
    /// </summary>
    private static void AppendLine(StringBuilder sb, string? line)
    {
        if (!string.IsNullOrWhiteSpace(line))
        {
            sb.Append("<div>").Append(E(line)).Append("</div>");
        }
    }

    private static void AppendPricing(StringBuilder sb, PublicOffer offer, bool groupByKind, PreviewMarks? marks)
    {
        // The discount column appears only if at least one line has a non-zero rate. columns
        // counts the header cells, 7 without Rabat and 8 with it, and sets the colspan of group
        // and subtotal rows.
        var hasDiscounts = offer.Lines.Any(l => l.DiscountRate != 0);
        var columns = hasDiscounts ? 8 : 7;
        sb.Append("<table class=\"pricing\"><thead><tr>")
            .Append("<th class=\"lp\">Lp.</th><th>Pozycja</th><th class=\"num\">Ilość</th><th>J.m.</th>")
            .Append("<th class=\"num\">Cena netto</th>");
        if (hasDiscounts)
        {
            sb.Append("<th class=\"num\">Rabat</th>");
        }

        sb.Append("<th class=\"num\">VAT</th><th class=\"num\">Wartość netto</th></tr></thead>");

        // Lines are grouped only when grouping is enabled and they span more than one kind;
        // otherwise one unlabeled group holds all lines in offer order. Kinds with no lines are
        // dropped, so no heading appears without rows.
        var groups = groupByKind && offer.Lines.Select(l => l.Kind).Distinct().Count() > 1
            ? KindOrder
                .Select(k => (Kind: (ItemKind?)k, Lines: offer.Lines.Where(l => l.Kind == k).ToList()))
                .Where(g => g.Lines.Count > 0)
                .ToList()
            : [(Kind: (ItemKind?)null, Lines: offer.Lines.ToList())];

        // The displayed number runs across groups, so with two material lines and three labor
        // lines the labor rows are numbered 3 to 5.
        var lp = 0;
        foreach (var (kind, lines) in groups)
        {
            // Grouped bodies get the kind class, which the CSS asks not to split across pages.
            sb.Append(kind is null ? "<tbody>" : "<tbody class=\"kind\">");
            if (kind is { } k)
            {
                sb.Append("<tr class=\"group\"><td colspan=\"").Append(columns).Append("\">")
                    .Append(KindLabel(k)).Append("</td></tr>");
            }

            foreach (var line in lines)
            {
                lp++;
                // Row marks are keyed by the line's Position, not by the displayed lp number.
                var proposals = marks?.Lines.GetValueOrDefault(line.Position);
                sb.Append(proposals is null ? "<tr>" : "<tr class=\"ob-mark\"" + MarkAttribute(proposals) + ">")
                    .Append("<td class=\"lp\">").Append(lp).Append("</td>")
                    .Append("<td>").Append(E(line.Name));
                if (line.Description is { } description)
                {
                    sb.Append("<div class=\"desc\">").Append(E(description)).Append("</div>");
                }

                sb.Append("</td><td class=\"num\">").Append(Quantity(line.Quantity)).Append("</td>")
                    .Append("<td>").Append(E(line.Unit)).Append("</td>")
                    .Append("<td class=\"num\">")
                    .Append(line.PriceType == PriceType.From ? "od " : "")
                    .Append(Money(line.UnitPriceNet, offer.Currency))
                    .Append("</td>");
                if (hasDiscounts)
                {
                    // When the discount column is shown, lines without a discount show a dash
                    // instead of 0%.
                    sb.Append("<td class=\"num\">").Append(line.DiscountRate == 0 ? "—" : Percent(line.DiscountRate)).Append("</td>");
                }

                sb.Append("<td class=\"num\">").Append(E(line.TaxLabel)).Append("</td>")
                    .Append("<td class=\"num\">").Append(Money(line.Net, offer.Currency)).Append("</td></tr>");
            }

            if (kind is { } kindDone)
            {
                // The label spans every column except the last, so the subtotal lines up under
                // "Wartość netto": with 7 columns it spans 6. This subtotal is summed here from
                // the group's line nets.
                sb.Append("<tr class=\"subtotal\"><td colspan=\"").Append(columns - 1).Append("\">Razem ")
                    .Append(KindLabel(kindDone).ToLower(Pl)).Append("</td><td class=\"num\">")
                    .Append(Money(lines.Sum(l => l.Net), offer.Currency)).Append("</td></tr>");
            }

            sb.Append("</tbody>");
        }

        sb.Append("</table>");

        // The totals come from offer.Totals as given, with net first, then one row per VAT entry
        // in its order, then gross. Amounts use Money: two decimals in Polish format, then a
        // non-breaking space and "zł" for PLN or the currency code otherwise, e.g. 12.5 PLN gives
        // "12,50 zł".
        sb.Append("<table class=\"totals\"><tbody>");
        sb.Append("<tr><th>Razem netto</th><td class=\"num\">").Append(Money(offer.Totals.Net, offer.Currency)).Append("</td></tr>");
        foreach (var vat in offer.Totals.Vat)
        {
            sb.Append("<tr><th>VAT ").Append(E(vat.Label)).Append("</th><td class=\"num\">")
                .Append(Money(vat.Vat, offer.Currency)).Append("</td></tr>");
        }

        sb.Append("<tr class=\"gross\"><th>Razem brutto</th><td class=\"num\">").Append(Money(offer.Totals.Gross, offer.Currency)).Append("</td></tr>");
        sb.Append("</tbody></table>");
    }

    // ---- Formatting helpers ----

    public static string Money(decimal value, string currency)
        => value.ToString("N2", Pl) + Nbsp + (currency == "PLN" ? "zł" : currency);

    /// <summary>
    /// Up to three decimals, with trailing zeros and a bare decimal comma dropped: 2.5 gives "2,5"
    /// and 3.000 gives "3", with Polish digit grouping.
    /// </summary>
    private static string Quantity(decimal value) => value.ToString("#,0.###", Pl);

    /// <summary>
    /// The rate is a fraction: 0.15 gives "15%" and 0.125 gives "12,5%".
    /// </summary>
    private static string Percent(decimal rate) => (rate * 100).ToString("0.##", Pl) + "%";

    /// <summary>
    /// Invariant culture keeps the separators as dots; day and month are zero-padded to two digits.
    /// </summary>
    private static string Date(DateOnly date) => date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Used for text and attribute values taken from the offer, brand or marks before they enter
    /// the markup.
    /// </summary>
    private static string E(string text) => WebUtility.HtmlEncode(text);

    /// <summary>
    /// Returns an empty string for null, so callers can append the result unconditionally; ids are
    /// space-separated, e.g. p1 and p2 give data-proposals="p1 p2".
    /// </summary>
    private static string MarkAttribute(IReadOnlyList<string>? proposalIds)
        => proposalIds is null ? "" : " data-proposals=\"" + E(string.Join(' ', proposalIds)) + "\"";

    /// <summary>Quoted CSS string value (generated content uses the document's names).</summary>
    private static string CssText(string text)
        => "\"" + text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal)
            .ReplaceLineEndings(" ") + "\"";

    // ---- CSS ----

    private static string Css(BrandProfile brand, PublicOffer offer)
    {
        // Heading and body family lists come from the brand fonts and are interpolated into the
        // font declarations below.
        var (headingFamily, bodyFamily) = DocumentFontFaces.Families(brand.Fonts);
        var color = HexColorOrDefault(brand.BrandColor);
        // Without a footer line, the footer reads "Oferta", the number, " · " and the company
        // name. CssText escapes backslashes before quotes, because the reverse order would double
        // the backslash added for each quote, and it turns line breaks into spaces because a CSS
        // string cannot hold a raw newline.
        var footer = CssText(brand.FooterCompanyLine ?? "Oferta " + offer.Number + " · " + brand.CompanyName);
        // With page numbers off the bottom-right box gets content none; otherwise it prints
        // "Strona N z M" from the page and pages counters.
        var pageCounter = brand.PageNumbers ? "\"Strona \" counter(page) \" z \" counter(pages)" : "none";
        var running = CssText(brand.CompanyName);
        var runningRight = CssText("Oferta " + offer.Number);
        // Running header (company, offer number on every page) and capped footer boxes on
        // narrow columns.
        var pageRules =
            $$"""
            @page { size: A4; margin: 20mm 16mm 20mm 16mm;
              @top-left { content: {{running}}; font: 600 8.5pt {{bodyFamily}}; color: {{color}}; letter-spacing: .04em; }
              @top-right { content: {{runningRight}}; font: 8.5pt {{bodyFamily}}; color: #55636B; }
              @bottom-left { content: {{footer}}; font: 8.5pt {{bodyFamily}}; color: #55636B; width: 80%; }
              @bottom-right { content: {{pageCounter}}; font: 8.5pt {{bodyFamily}}; color: #55636B; width: 20%; white-space: nowrap; } }
            @page :first { margin-top: 16mm; @top-left { content: none; } @top-right { content: none; } }
            """;
        // In these $$ raw strings only double braces interpolate, so single braces stay plain CSS.
        // The thead rule repeats column headers on every printed page, whole rows are kept from
        // splitting, and the totals table avoids a break before it so it stays with the end of the
        // pricing table.
        return
            pageRules + "\n" +
            $$"""
            * { box-sizing: border-box; }
            html { -webkit-print-color-adjust: exact; print-color-adjust: exact; }
            body { margin: 0; font: 10.5pt/1.5 {{bodyFamily}}; color: #18242B; }
            @media screen { html { background: #fff; } body { max-width: 210mm; margin: 0 auto; padding: 16mm; } }
            .doc-header { display: flex; align-items: flex-start; gap: 16pt; padding-bottom: 12pt; border-bottom: 2pt solid {{color}}; }
            .doc-header .brand { display: flex; align-items: center; gap: 10pt; min-width: 0; }
            .logo { max-height: 40pt; max-width: 140pt; object-fit: contain; }
            .logo-mark { flex: none; width: 34pt; height: 34pt; display: flex; align-items: center; justify-content: center; background: {{color}}; color: #fff; font: 600 17pt {{headingFamily}}; }
            .company { font-weight: 700; font-size: 12pt; letter-spacing: .03em; color: {{color}}; line-height: 1.25; }
            .tagline { font-size: 8.5pt; color: #55636B; }
            .doc-meta { margin: 0 0 0 auto; display: grid; grid-template-columns: auto auto; gap: 1pt 10pt; font-size: 9pt; }
            .doc-meta dt { color: #55636B; }
            .doc-meta dd { margin: 0; }
            .doc-meta .number { font-family: 'IBM Plex Mono', Consolas, monospace; font-weight: 600; }
            .doc-header.center { flex-direction: column; align-items: center; text-align: center; }
            .doc-header.center .brand { flex-direction: column; }
            .doc-header.center .doc-meta { margin: 0; grid-template-columns: repeat(6, auto); }
            .doc-header.band { background: {{color}}; color: #fff; padding: 12pt 14pt; border-bottom: 0; border-radius: 3pt; }
            .doc-header.band .company, .doc-header.band .tagline, .doc-header.band .doc-meta dt, .doc-header.band .doc-meta dd { color: #fff; }
            .doc-header.band .logo { background: #fff; padding: 4pt; border-radius: 3pt; }
            .doc-header.band .logo-mark { background: #fff; color: {{color}}; }
            h1 { font: 600 20pt/1.25 {{headingFamily}}; color: {{color}}; margin: 18pt 0 10pt; }
            h2 { font: 600 13pt/1.3 {{headingFamily}}; color: {{color}}; margin: 16pt 0 6pt; break-after: avoid; }
            h3 { font: 600 11pt/1.3 {{headingFamily}}; color: {{color}}; margin: 12pt 0 4pt; break-after: avoid; }
            p { margin: 0 0 7pt; orphans: 3; widows: 3; }
            ul, ol { margin: 0 0 7pt; padding-left: 16pt; }
            blockquote { margin: 0 0 7pt; padding-left: 10pt; border-left: 2pt solid #CDD4D9; color: #3E4C54; }
            a { color: {{color}}; }
            .parties { display: flex; gap: 24pt; margin: 8pt 0 6pt; break-inside: avoid; }
            .party { flex: 1; padding: 8pt 10pt; background: #F6F7F9; border-radius: 4pt; font-size: 9.5pt; }
            .party .label { font-size: 8pt; text-transform: uppercase; letter-spacing: .06em; color: #55636B; }
            .party .name { font-weight: 600; font-size: 10.5pt; }
            .party .investment { margin-top: 4pt; color: #3E4C54; }
            table { width: 100%; border-collapse: collapse; font-variant-numeric: tabular-nums; }
            table.pricing { margin-top: 8pt; font-size: 9.5pt; }
            table.pricing thead { display: table-header-group; }
            table.pricing th { text-align: left; font-weight: 600; background: {{color}}; color: #fff; padding: 5pt 6pt; }
            table.pricing td { padding: 5pt 6pt; border-bottom: 0.5pt solid #CDD4D9; vertical-align: top; }
            table.pricing tr { break-inside: avoid; }
            table.pricing tr.group td { padding-top: 9pt; font-weight: 700; color: {{color}}; border-bottom: 1pt solid {{color}}; }
            table.pricing tr.group { break-after: avoid; }
            table.pricing tbody.kind { break-inside: avoid; }
            table.pricing tr.subtotal td { font-weight: 600; text-align: right; background: #F6F7F9; }
            table.pricing .desc { font-size: 8.5pt; color: #55636B; }
            section.page-break { break-before: page; }
            .num { text-align: right; white-space: nowrap; }
            th.num { text-align: right; }
            .lp { width: 22pt; color: #55636B; }
            table.totals { width: 46%; margin: 8pt 0 12pt auto; font-size: 10pt; break-inside: avoid; break-before: avoid; }
            table.totals th { text-align: left; font-weight: 500; padding: 3pt 6pt; color: #3E4C54; }
            table.totals td { padding: 3pt 6pt; }
            table.totals tr.gross th, table.totals tr.gross td { font-weight: 700; font-size: 11pt; color: {{color}}; border-top: 1pt solid {{color}}; }
            .seller-card { display: flex; align-items: center; gap: 12pt; margin-top: 18pt; padding: 10pt 12pt; border: 0.75pt solid #CDD4D9; border-radius: 4pt; font-size: 9.5pt; break-inside: avoid; }
            .seller-photo { width: 44pt; height: 44pt; border-radius: 50%; object-fit: cover; }
            .seller-initials { flex: none; width: 40pt; height: 40pt; border-radius: 50%; display: flex; align-items: center; justify-content: center; background: {{color}}; color: #fff; font-weight: 600; }
            .seller-name { font-weight: 600; font-size: 11pt; }
            """;
    }

    /// <summary>
    /// Accepts only "#" followed by six hex digits, such as "#0B6E64"; "#fff", "red" or any other
    /// form falls back to DocumentDesign.DefaultColor, so only that shape is interpolated into the
    /// CSS.
    /// </summary>
    private static string HexColorOrDefault(string value)
        => value.Length != 7 || value[0] != '#' || !value.Skip(1).All(Uri.IsHexDigit) ? DocumentDesign.DefaultColor : value;
}
