using LorbeZo.Local.Core.Catalog;

namespace LorbeZo.Local.Infrastructure.Catalog;

/// <summary>
/// Para kandydatów na ten sam produkt. <c>Similarity</c> i <c>Reasons</c> tworzą uzasadnienie
/// pokazane w widoku — decyzja jest przejrzysta, a nie magiczna.
/// </summary>
public sealed record DuplicatePair(
    Product A,
    Product B,
    double Similarity,
    DuplicateVerdict Verdict,
    IReadOnlyList<string> Reasons,
    string Note,
    bool CanMerge)
{
    /// <summary>Stały klucz pary niezależnie od kolejności — do odrzucania tej samej pary po obu stronach.</summary>
    public string Key => PairKey(A.Id, B.Id);

    /// <summary>
    /// Ordinal order gives the same key for (a, b) and (b, a). For example, ("p2", "p1") gives
    /// "p1|p2".
    /// </summary>
    public static string PairKey(string a, string b) => string.CompareOrdinal(a, b) < 0 ? $"{a}|{b}" : $"{b}|{a}";
}

public enum DuplicateVerdict
{
    /// <summary>Ten sam EAN albo bardzo podobna nazwa — prawie na pewno to samo.</summary>
    Likely,
    /// <summary>Ten sam SKU albo podobna nazwa.</summary>
    Possible,
    /// <summary>Widać podobny zakres, ale coś się nie zgadza: parametr, liczba w nazwie, jednostka.</summary>
    Unlikely
}
