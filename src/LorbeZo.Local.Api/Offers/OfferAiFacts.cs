/*
 * Turns an offer document's metadata into fact input for AI prompts and catalog products into AI
 * candidates. From builds the full fact set: type label, customer, investment, title with brief
 * text, item lines with quantities in Polish format and unit symbols, and conditions. ForSection
 * starts from that full set and trims or blanks fields for each block id, and ForRewrite then also
 * drops lines and conditions. Blank fragments are filtered out through JoinNonEmpty, so a missing
 * fact becomes null rather than filler text.
 */
using System.Globalization;
using LorbeZo.Local.Core.Ai;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Units;

namespace LorbeZo.Local.Api.Offers;

/// <summary>
/// Mapowanie gotowego <see cref="OfferDocument"/> na wejście AI i kandydatów katalogowych. Czyste
/// funkcje nad danymi.
/// </summary>
internal static class OfferAiFacts
{
    /// <summary>
    /// Polish culture gives Polish month names in dates and the decimal comma in quantities, so 2.5
    /// is formatted as "2,5".
    /// </summary>
    private static readonly CultureInfo PlPl = CultureInfo.GetCultureInfo("pl-PL");

    /// <summary>
    /// Any OfferType other than Materials and Services, including undefined enum values, falls to
    /// the "materials with execution" label.
    /// </summary>
    public static string TypeLabel(OfferType type) => type switch
    {
        OfferType.Materials => "Materiały",
        OfferType.Services => "Usługi budowlane",
        _ => "Materiały z wykonaniem",
    };

    /// <summary>Wartości z briefu złożone w zdania; potrzeby bez prefiksu, pozostałe pola z krótką etykietą.</summary>
    public static string? BriefText(OfferMetadata meta)
    {
        var b = meta.Brief;
        // With no brief there is no brief text, and From then passes only the title to Sentences.
        if (b is null) return null;
        // Each agreement line is trimmed, stripped of leading dashes and spaces and of all
        // trailing dots, and blank lines are dropped. For example "- dojazd.\n\n- rusztowanie"
        // becomes "dojazd; rusztowanie". Stripping the dots keeps the final period from doubling.
        var agreements = b.Agreements?
            .ReplaceLineEndings("\n").Split('\n')
            .Select(l => l.Trim().TrimStart('-', ' ').TrimEnd('.'))
            .Where(l => l.Length > 0);
        // Needs goes in with no label, while each labelled part ends in its own period. The check
        // `agreements?.Any() != true` covers both a null Agreements value and a list whose lines
        // were all blank.
        return Sentences(
            b.Needs,
            b.Deadline is null ? null : $"Termin: {b.Deadline}.",
            b.Constraints is null ? null : $"Ograniczenia: {b.Constraints}.",
            agreements?.Any() != true ? null : $"Ustalenia z klientem: {string.Join("; ", agreements)}.");
    }

    /// <summary>
    /// Availability appears only when Confirmed is true and ConfirmedOn has a value. If all three
    /// parts are absent, the result is null.
    /// </summary>
    public static string? Conditions(OfferMetadata meta) => Sentences(
        meta.PaymentTerms is null ? null : $"Płatność: {meta.PaymentTerms}.",
        meta.ValidUntil is { } v ? $"Oferta ważna do {v.ToString("d MMMM yyyy", PlPl)} r." : null,
        meta.Availability is { Confirmed: true, ConfirmedOn: { } c }
            ? $"Dostępność materiałów potwierdzona na {c.ToString("d MMMM yyyy", PlPl)} r." : null);

    public static OfferFactsInput From(OfferDocument document)
    {
        var m = document.Metadata;
        // Name and address are joined with ", " and blank parts are skipped, so an investment with
        // only an address yields just the address, and one with neither yields null.
        var investment = m.Investment is { } inv ? JoinNonEmpty(", ", inv.Name, inv.Address) : null;
        // The format "0.###" keeps at most three decimals and drops trailing zeros: 12.50 gives
        // "12,5", 3 gives "3", and 1.2346 gives "1,235".
        var lines = m.Items
            .Select(i => new FactLine(
                i.NameSnapshot,
                i.Quantity.ToString("0.###", PlPl),
                UnitCatalog.Symbol(i.Unit),
                i.DescriptionSnapshot))
            .ToList();
        // The Brief field carries the title followed by the brief sentences.
        return new OfferFactsInput(
            TypeLabel(m.OfferType), m.Customer.Name, investment,
            Sentences(m.Title, BriefText(m)), lines, Conditions(m));
    }

    /// <summary>
    /// Filtruje wejście do sekcji — każda sekcja dostaje tylko te fakty, które ją dotyczą.
    /// </summary>
    public static OfferFactsInput ForSection(OfferDocument document, string blockId)
    {
        // Every section starts from the full fact set, so a block id that matches no arm gets it
        // unchanged.
        var full = From(document);
        var m = document.Metadata;
        // Intention holds only the title and needs, without deadline, constraints or agreements.
        // The intro and scope sections use it.
        var intention = Sentences(m.Title, m.Brief?.Needs);
        // Positions keep names and descriptions, but quantity and unit are set to empty strings,
        // not null. Only scope and unknown block ids keep quantities.
        var allPositions = full.Lines.Select(
            static l => l with { Quantity = "", Unit = "" }).ToList();
        // Block ids match case-sensitively. Terms keeps brief and conditions but no lines.
        // Acceptance and contact keep only the validity date as conditions, dropping payment and
        // availability.
        return blockId switch
        {
            "intro" => full with
            {
                Brief = intention,
                Lines = allPositions,
                Conditions = null,
            },
            "overview" => full with
            {
                Lines = allPositions,
                Conditions = null,
            },
            "schedule" => full with
            {
                Investment = null,
                Lines = allPositions,
                Conditions = null,
            },
            "scope" => full with
            {
                Investment = null,
                Brief = intention,
                Conditions = null,
            },
            "delivery" => full with
            {
                Lines = allPositions,
            },
            "terms" => full with
            {
                Investment = null,
                Lines = [],
            },
            "acceptance" or "contact" => full with
            {
                Investment = null,
                Brief = null,
                Lines = [],
                Conditions = m.ValidUntil is { } v
                    ? $"Oferta ważna do {v.ToString("d MMMM yyyy", PlPl)} r."
                    : null,
            },
            _ => full,
        };
    }

    /// <summary>
    /// Wejście do przepisania pojedynczego bloku: to samo co <see cref="ForSection"/>, ale bez pozycji
    /// i bez warunków.
    /// </summary>
    public static OfferFactsInput ForRewrite(OfferDocument document, string blockId) =>
        ForSection(document, blockId) with { Lines = [], Conditions = null };

    /// <summary>Sekcje krótkotekstowe: "intro", "acceptance" i "contact".</summary>
    public static bool IsShort(string blockId) => blockId is "intro" or "acceptance" or "contact";

    /// <summary>
    /// Etykieta "Cel sekcji" w prompcie — intencja sekcji, nie wypełnienie.
    /// </summary>
    public static string Purpose(string blockId, string title) => blockId switch
    {
        "intro" => "Krótkie wprowadzenie: podziękuj za zapytanie i jednym zdaniem powiedz, czego dotyczy oferta.",
        "overview" => "Opisz proponowane rozwiązanie dopasowane do potrzeb klienta i wyjaśnij, dlaczego jest właściwe.",
        "scope" => "Wymień zakres prac lub dostawy oraz to, czego oferta nie obejmuje.",
        "schedule" => "Opisz kolejność i organizację prac z uwzględnieniem ograniczeń klienta.",
        "delivery" => "Opisz dostawę i rozładunek materiałów na adres inwestycji.",
        "terms" => "Opisz warunki realizacji wynikające z danych (termin, dostęp, wymagania wobec klienta, płatność).",
        "acceptance" => "Wyjaśnij, jak zaakceptować ofertę: odpowiedzią e-mailem lub telefonicznie do osoby przygotowującej ofertę.",
        "contact" => "Zaproś do kontaktu w razie pytań i wyjaśnij, że akceptację oferty można przesłać e-mailem lub telefonicznie.",
        _ => $"Treść sekcji „{title}” na podstawie danych oferty.",
    };

    /// <summary>
    /// Labor maps to Work, and every other ItemKind, not only delivery kinds, maps to Delivery.
    /// </summary>
    public static CandidateKind KindOf(ItemKind kind) => kind switch
    {
        ItemKind.Material => CandidateKind.Material,
        ItemKind.Labor => CandidateKind.Work,
        _ => CandidateKind.Delivery,
    };

    /// <summary>
    /// Each parameter becomes "Name Value", with the unit appended after a space when it is not
    /// null. For example "grubość", "12", "mm" gives "grubość 12 mm". The parameters are joined
    /// with ", ", and an empty list gives null.
    /// </summary>
    public static CatalogCandidate Candidate(Product p) => new(
        p.Id,
        p.Name,
        UnitCatalog.Symbol(p.Unit),
        p.Parameters.Count == 0
            ? null
            : string.Join(", ", p.Parameters.Select(x => $"{x.Name} {x.Value}{(x.Unit is null ? "" : " " + x.Unit)}")),
        p.AiHints.WhenToPropose,
        p.AiHints.WhenNotToPropose,
        p.AiHints.RequiredCustomerData,
        KindOf(p.ItemKind));

    /// <summary>
    /// Łączy niepuste fragmenty spacją i zwraca `null`, gdy nie ma czego zostawić
    /// — prompt nigdy nie dostaje sztucznego wypełnienia („nie podano"), które można skopiować do
    /// odpowiedzi.
    /// </summary>
    private static string? Sentences(params string?[] parts) => JoinNonEmpty(" ", parts);

    /// <summary>Tak, jak <see cref="Sentences"/>, ale elementy są zwykłymi wartościami łączonymi kontrolowanym separatorem (np. przecinek dla inwestycji).</summary>
    private static string? JoinNonEmpty(string separator, params string?[] parts)
    {
        // Whitespace-only and null parts are dropped and the rest are trimmed. For example (" ",
        // "Hala ", null, "Magazyn") with ", " gives "Hala, Magazyn".
        var joined = string.Join(separator, parts.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()));
        // An empty join returns null, so fields set from it hold null rather than "".
        return joined.Length == 0 ? null : joined;
    }
}
