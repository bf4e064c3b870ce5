/*
 * Finds pairs of non-archived catalog products that may be the same item and returns them scored,
 * with the most certain pairs first. Find normalizes every name once, then feeds candidate pairs
 * from EAN groups, SKU groups and first-word name groups into a local Consider. Consider skips
 * pairs it has already seen, using an order-independent key, and keeps only the pairs that Compare
 * accepts. Compare decides the verdict and note from shared codes, name similarity and conflicts
 * in parameters, numbers in the name, or unit. Normalize is shared by name comparison, parameter
 * matching and number extraction.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Units;

namespace LorbeZo.Local.Infrastructure.Catalog;

/// <summary>
/// Szuka par w katalogu i oddaje je posortowane od najpewniejszych. Zostaje tylko warstwa
/// prezentacji — kandydat sam niczego nie przepina i niczego nie usuwa.
/// </summary>
public static partial class DuplicateFinder
{
    /// <summary>
    /// A pair with no shared EAN or SKU is dropped when its name similarity is below this value.
    /// </summary>
    public const double Threshold = 0.75;
    /// <summary>
    /// Only applies when there are no conflicts: at or above this value, the pair is Likely even
    /// without a shared EAN.
    /// </summary>
    public const double LikelyThreshold = 0.85;

    private static readonly CultureInfo PlPl = CultureInfo.GetCultureInfo("pl-PL");

    public static IReadOnlyList<DuplicatePair> Find(IReadOnlyList<Product> products)
    {
        // Sorting by creation time and then Id makes group order, and so which product is A,
        // deterministic. ToDictionary below throws if two products share an Id.
        var all = products.Where(p => !p.Archived).OrderBy(p => p.CreatedAt).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();
        var normalized = all.ToDictionary(p => p.Id, p => Normalize(p.Name));
        var pairs = new Dictionary<string, DuplicatePair>(StringComparer.Ordinal);

        void Consider(Product a, Product b)
        {
            var key = DuplicatePair.PairKey(a.Id, b.Id);
            // The EAN pass runs first and the name pass last, so a pair reached by several groups
            // is compared only once.
            if (a.Id == b.Id || pairs.ContainsKey(key)) return;
            var pair = Compare(a, b, normalized[a.Id], normalized[b.Id]);
            if (pair is not null) pairs[key] = pair;
        }

        // EAN i SKU są jednoznaczne — te pary zawsze wchodzą, nawet gdy nazwy są różne.
        foreach (var group in all.Where(p => !string.IsNullOrWhiteSpace(p.Ean)).GroupBy(p => p.Ean!.Trim(), StringComparer.Ordinal).Where(g => g.Count() > 1)) Pairs(group.ToList(), Consider);
        // SKUs are grouped case-insensitively, which matches the OrdinalIgnoreCase check in
        // Compare.
        foreach (var group in all.Where(p => !string.IsNullOrWhiteSpace(p.Sku)).GroupBy(p => p.Sku!.Trim().ToUpperInvariant()).Where(g => g.Count() > 1)) Pairs(group.ToList(), Consider);

        // Nazwy: porównujemy tylko w obrębie grupy pierwszego słowa. Bez tego lista kandydatów
        // rosłaby z kwadratem liczby pozycji i katalog z tysiącem rekordów zawieszałby się.
        foreach (var group in all.GroupBy(p => FirstWord(normalized[p.Id])).Where(g => g.Key.Length >= 3 && g.Count() > 1)) Pairs(group.ToList(), Consider);

        // Enum order puts Likely first and Unlikely last. Within each verdict, higher similarity
        // comes first.
        return pairs.Values.OrderBy(p => p.Verdict).ThenByDescending(p => p.Similarity).ToList();
    }

    private static void Pairs(List<Product> group, Action<Product, Product> consider)
    {
        for (var i = 0; i < group.Count; i++)
            for (var j = i + 1; j < group.Count; j++)
                consider(group[i], group[j]);
    }

    private static DuplicatePair? Compare(Product a, Product b, string na, string nb)
    {
        // A blank EAN on A never counts as a match, even if B's EAN is blank too.
        var sameEan = !string.IsNullOrWhiteSpace(a.Ean) && string.Equals(a.Ean.Trim(), b.Ean?.Trim(), StringComparison.Ordinal);
        var sameSku = !string.IsNullOrWhiteSpace(a.Sku) && string.Equals(a.Sku.Trim(), b.Sku?.Trim(), StringComparison.OrdinalIgnoreCase);
        var similarity = Similarity(na, nb);
        // For example, a similarity of 0.70 with no shared code returns null.
        if (!sameEan && !sameSku && similarity < Threshold) return null;

        var reasons = new List<string>();
        if (sameEan) reasons.Add("ten sam EAN");
        if (sameSku) reasons.Add("ten sam SKU");
        reasons.Add($"podobieństwo nazwy {Math.Round(similarity * 100)}%");
        if (!string.IsNullOrWhiteSpace(a.Manufacturer) && string.Equals(a.Manufacturer, b.Manufacturer, StringComparison.OrdinalIgnoreCase)) reasons.Add("ten sam producent");

        var conflicts = new List<string>();
        foreach (var parameter in a.Parameters)
        {
            // Parameter names are matched after normalization, so "Długość" and "dlugosc" pair up.
            // Only the first match on B is used.
            var other = b.Parameters.FirstOrDefault(x => Normalize(x.Name) == Normalize(parameter.Name));
            if (other is not null && Normalize(parameter.Value + " " + parameter.Unit) != Normalize(other.Value + " " + other.Unit)) conflicts.Add($"inny parametr: {parameter.Name} {Join(parameter.Value, parameter.Unit)} / {Join(other.Value, other.Unit)}");
        }
        var numbersA = Numbers(na);
        var numbersB = Numbers(nb);
        // Checked only when both names contain numbers. "kabel 3x2,5" normalizes to "kabel 3 x2.5"
        // and yields {3, 2.5}.
        if (numbersA.Count > 0 && numbersB.Count > 0 && !numbersA.SetEquals(numbersB))
            conflicts.Add($"inne liczby w nazwie ({string.Join(", ", numbersA.Order())} / {string.Join(", ", numbersB.Order())})");
        var sameUnit = a.Unit == b.Unit;
        if (!sameUnit) conflicts.Add($"inna jednostka ({UnitCatalog.Symbol(a.Unit)} / {UnitCatalog.Symbol(b.Unit)})");

        reasons.AddRange(conflicts);
        // Any conflict forces Unlikely. A shared SKU alone, with similarity below 0.85, gives
        // Possible.
        var verdict = conflicts.Count > 0 ? DuplicateVerdict.Unlikely : sameEan || similarity >= LikelyThreshold ? DuplicateVerdict.Likely : DuplicateVerdict.Possible;
        var priceDiffers = a.SalePriceNet != b.SalePriceNet;
        string note;
        if (verdict == DuplicateVerdict.Unlikely)
            note = !sameUnit
                ? "Różne jednostki sprzedaży — tych pozycji nie scalamy. Jeśli to ten sam towar, popraw jednostkę w katalogu."
                : "Różnica parametru lub liczby w nazwie oznacza zwykle osobny produkt. Nie oznaczyliśmy tej pary jako pewnego duplikatu.";
        else note = priceDiffers
            ? "Różnią się ceną. Przy scaleniu wybierz wartości — cen nie uśredniamy."
            : "Przy scaleniu wybierzesz rekord docelowy i wartości pól. Istniejące oferty zachowają swoje pozycje.";

        // CanMerge is false exactly when the units differ. Similarity is rounded to three
        // decimals, and sorting uses this rounded value.
        return new DuplicatePair(a, b, Math.Round(similarity, 3), verdict, reasons, note, sameUnit);
    }

    private static string Join(string value, string unit) => string.IsNullOrWhiteSpace(unit) ? value : value + " " + unit;

    /// <summary>Małe litery, bez polskich znaków i akcentów, pojedyncze spacje. Cyfry zostają, przecinek w liczbie zmienia się w kropkę.</summary>
    public static string Normalize(string text)
    {
        // ToLower runs first so that Ł becomes ł. The explicit ł-to-l replacement is needed
        // because FormD does not split ł into a base letter and a mark.
        var folded = text.ToLower(PlPl).Replace('ł', 'l').Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        foreach (var ch in folded)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) builder.Append(ch);
        var value = builder.ToString();
        // Must run before Punctuation; otherwise the comma would be dropped and "2,5" would become
        // two numbers.
        value = DecimalComma().Replace(value, "$1.$2");
        value = NumberUnit().Replace(value, "$1 $2");
        value = Punctuation().Replace(value, " ");
        return string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Tokens without letters, such as "100", are skipped. An empty result is excluded from
    /// grouping by the length check.
    /// </summary>
    private static string FirstWord(string normalized) => normalized.Split(' ').FirstOrDefault(w => w.Any(char.IsLetter)) ?? "";

    private static HashSet<string> Numbers(string normalized) => NumberToken().Matches(normalized).Select(m => m.Value).ToHashSet(StringComparer.Ordinal);

    [GeneratedRegex(@"(\d),(\d)")] private static partial Regex DecimalComma();
    [GeneratedRegex(@"(\d)([a-z])")] private static partial Regex NumberUnit();
    /// <summary>
    /// A dot survives only between two digits: "2.5" keeps it, while "szt." loses it.
    /// </summary>
    [GeneratedRegex(@"[^a-z0-9.]+|(?<!\d)\.|\.(?!\d)")] private static partial Regex Punctuation();
    [GeneratedRegex(@"\d+(\.\d+)?")] private static partial Regex NumberToken();
}
