namespace LorbeZo.Local.Core.Documents;

/// <summary>
/// What one line of a request document is to the offer.
/// </summary>
public enum LineRole
{
    /// <summary>Nagłówek: tytuł, obiekt, numer dokumentu, zakres strony.</summary>
    Title,
    /// <summary>Ogłaszający, składający, komisja — osoby, nie zakres.</summary>
    Party,
    /// <summary>Etap robót.</summary>
    Stage,
    /// <summary>Zakres robót.</summary>
    Scope,
    /// <summary>Wiersz, którego pierwszy znak nie jest wielką literą: ciąg zdania z poprzedniego wiersza.</summary>
    Continuation,
    /// <summary>Oświadczenie o cenie: ryczałt, cena brutto, powody.</summary>
    Price,
    /// <summary>Warunki handlowe: płatność, gwarancja, dojazd.</summary>
    Terms,
    /// <summary>Treść, która nie mówi, co trzeba zrobić na budowie.</summary>
    Other,
    /// <summary>Co zapytanie zawiera w ogóle — zakres, termin i formę cenową.</summary>
    Request,
    /// <summary>Wymaganie do spełnienia, w kolejności z zapytania.</summary>
    Requirement,
    /// <summary>Dokument, o który prosi zamawiający — miejsce w zapytaniu ofertowym.</summary>
    Document,
    /// <summary>Kryterium oceny, z wagą, bez której punkty w nim nie liczą się.</summary>
    Criterion
}

/// <summary>
/// How the words of a page were obtained.
/// </summary>
public enum PageSource
{
    /// <summary>There is a text layer: the page's words as they are.</summary>
    Text,
    /// <summary>OCR read it: the words are there, and so is a confidence a reader may want to weigh.</summary>
    Ocr,
    /// <summary>It is a picture, OCR was off and the page said so: counted openly, never silently.</summary>
    Unread
}
