using System.Globalization;
using System.Text;
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Imports;

namespace LorbeZo.Local.Infrastructure.Imports;

/// <summary>
/// Odczyt cenników XLSX/XLS/CSV do arkuszy komórek z tekstem i liczbą.
/// </summary>
public static class SpreadsheetReader
{
    /// <summary>Rozszerzenia obsługiwane przez importer.</summary>
    public static readonly IReadOnlyList<string> Extensions = [".xlsx", ".xls", ".csv"];

    /// <summary>Limit rozmiaru pliku (20 MB).</summary>
    public const long MaxFileBytes = 20L * 1024 * 1024;

    /// <summary>Limit liczby czytanych kolumn; dalsze kolumny są pomijane.</summary>
    public const int MaxColumns = 200;

    /// <summary>
    /// Numbers are written with Polish formatting, so their text shows a decimal comma.
    /// </summary>
    private static readonly CultureInfo PlPl = CultureInfo.GetCultureInfo("pl-PL");

    static SpreadsheetReader()
    {
        // Pliki z Excela w Windows często mają stronę kodową 1250 (Europa Środkowa): .NET jej domyślnie nie zawiera
        // i trzeba jawnie zarejestrować dostawcę stron kodowych.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Czyta wszystkie arkusze pliku; CSV jako jeden arkusz.</summary>
    /// <exception cref="DomainValidationException">zła treść, za duży plik albo nieczytelny format.</exception>
    public static IReadOnlyList<SheetData> Read(byte[] content, string fileName)
    {
        // The format is chosen by the file name's extension, not by the content.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (!Extensions.Contains(extension))
        {
            throw Invalid("Wybierz plik XLSX, XLS albo CSV.");
        }

        if (content.Length > MaxFileBytes)
        {
            throw Invalid("Plik jest większy niż 20 MB — podziel cennik na mniejsze części.");
        }

        try
        {
            using var stream = new MemoryStream(content, false);
            using var reader = extension == ".csv"
                ? ExcelDataReader.ExcelReaderFactory.CreateCsvReader(stream, new ExcelDataReader.ExcelReaderConfiguration
                {
                    // Plik wysłany z Excel/Windows często ma ANSI zamiast UTF-8: poprawny UTF-8 czytaj jako UTF-8,
                    // w przeciwnym razie użyj Windows-1250.
                    FallbackEncoding = IsUtf8(content) ? new UTF8Encoding(false) : Encoding.GetEncoding(1250),
                    AutodetectSeparators = [';', ',', '\t', '|'],
                })
                : ExcelDataReader.ExcelReaderFactory.CreateReader(stream);
            var sheets = new List<SheetData>();
            do
            {
                var rows = new List<IReadOnlyList<SheetCell>>();
                // At most 20050 rows per sheet are read; later rows are not read.
                while (rows.Count < 20050 && reader.Read())
                {
                    // Columns past MaxColumns are dropped, and rows may differ in width.
                    var width = Math.Min(reader.FieldCount, MaxColumns);
                    var cells = new SheetCell[width];
                    for (var column = 0; column < width; column++)
                    {
                        // Text keeps at most four decimals while the number stays full, e.g.
                        // 1.23456 shows as "1,2346"; a double beyond decimal range throws and
                        // becomes the file error below.
                        cells[column] = Cell(reader.GetValue(column));
                    }

                    rows.Add(cells);
                }

                // A sheet with a blank name is called "Arkusz".
                sheets.Add(new SheetData(string.IsNullOrWhiteSpace(reader.Name) ? "Arkusz" : reader.Name, rows));
            } while (reader.NextResult());

            return sheets;
        }
        catch (Exception exception) when (exception is not DomainValidationException)
        {
            // Any reader failure reaches the caller as a file validation error carrying the
            // original message.
            throw Invalid("Nie udało się odczytać pliku: " + exception.Message);
        }
    }

    /// <summary>Tekst i liczba z wartości komórki; liczby formatowane po polsku.</summary>
    private static SheetCell Cell(object? value) => value switch
    {
        null => SheetCell.Empty,
        double number when double.IsFinite(number) => new SheetCell(number.ToString("0.####", PlPl), (decimal)number),
        int number => new SheetCell(number.ToString(PlPl), number),
        long number => new SheetCell(number.ToString(PlPl), number),
        decimal number => new SheetCell(number.ToString("0.####", PlPl), number),
        DateTime date => new SheetCell(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        bool flag => new SheetCell(flag ? "tak" : "nie"),
        _ => new SheetCell(Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""),
    };

    /// <summary>
    /// The whole content is decoded with a throwing decoder, so one invalid sequence means false;
    /// pure ASCII counts as UTF-8.
    /// </summary>
    internal static bool IsUtf8(byte[] content)
    {
        try
        {
            new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(content);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    private static DomainValidationException Invalid(string message) =>
        new(new Dictionary<string, string[]> { ["file"] = [message] });
}
