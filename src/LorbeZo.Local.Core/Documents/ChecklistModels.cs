using System;
using System.Collections.Generic;
using LorbeZo.Local.Core.Offers;

namespace LorbeZo.Local.Core.Documents
{
    /// <summary>Decyzja checklisty: status oraz opcjonalna jednostka i ilość.</summary>
    public sealed record ChecklistDecision(ChecklistStatus Status, string? Unit = null, decimal? Quantity = null);

    /// <summary>
    /// A catalogue product as the injected matchers return it. Unit is a unit code that
    /// UnitCatalog.Symbol turns into display text.
    /// </summary>
    public sealed record CatalogMatch(string ProductId, string Name, string Unit);

    /// <summary>Dane wejściowe evaluatora checklisty. Matchery katalogowe są wstrzykiwane.</summary>
    public sealed record ChecklistInput(
        OfferDocument Offer,
        ReferenceDocument Reference,
        DocumentText Text,
        ReferenceReading Reading,
        Func<string, CatalogMatch?> TableMatch,
        Func<string, IReadOnlyList<CatalogMatch>> ScopeMatches,
        DateTime Now,
        int MaxLines = ReferenceScope.MaxLines);
}
