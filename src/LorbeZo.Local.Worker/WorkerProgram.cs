/*
 * Handles one command-line call. "status" prints a JSON ok marker. The extract-pdf, extract-image
 * and extract-docx commands each take an input and an output path, read optional flags after them,
 * run the matching extractor and write its result as JSON to the output path. The exit code is 0
 * on success, 2 if extraction or writing throws, and 1 with usage text otherwise.
 */
using LorbeZo.Local.Core.Documents;
using System.Globalization;
using System.Text.Json;

namespace LorbeZo.Local.Worker;

/// <summary>
/// Proces wydobywający tekst dokumentu: odczytuje DOCX, zdjęcia oraz cyfrowe i zeskanowane pliki PDF
/// i zapisuje DocumentText jako JSON. Polecenie status sprawdza, czy proces działa.
/// </summary>
public static class WorkerProgram
{
    /// <summary>
    /// Returns null when the flag is absent or is the last argument with no value after it.
    /// </summary>
    static string? Option(string[] options, string name)
    {
        int index = Array.IndexOf(options, name);
        return index >= 0 && index + 1 < options.Length ? options[index + 1] : null;
    }
    public static async Task<int> RunAsync(string[] args)
    {
        // Sprawdzenie, czy proces działa.
        if (args is ["status"])
        {
            Console.Out.WriteLine("{\"status\":\"ok\"}");
            return 0;
        }

        if (args is [var command, var input, var output, ..]
            && command is "extract-pdf" or "extract-image" or "extract-docx")
            try
            {

                var rest = args[3..];
                var tessdata = Option(rest, "--tessdata");
                // NumberStyles.None accepts digits only, so "-3", " 2" and "0" all fall back to
                // page 1.
                var ocrFrom = int.TryParse(Option(rest, "--ocr-from"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var o) && o >= 1 ? o : 1;

                // Given the command check above, only extract-pdf reaches the default arm.
                var result = command switch
                {
                    "extract-image" => ImageText.Extract(input, tessdata),
                    "extract-docx" => DocxText.Extract(input),
                    _ => PdfText.Extract(input, tessdata, ocrFrom),
                };

                // Web defaults give camelCase property names.
                await File.WriteAllTextAsync(output, JsonSerializer.Serialize(result, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
                return 0;
            }
            catch (Exception exception)
            {
                await Console.Error.WriteLineAsync($"{exception.GetType().Name}: {exception.Message}");
                return 2;
            }

        await Console.Error.WriteLineAsync(
            "usage: extract-pdf <input.pdf> <output.json> [--tessdata <folder>] [--ocr-from <page>] | extract-image <input> <output.json> [--tessdata <folder>] | extract-docx <input.docx> <output.json> | status");
        return 1;
    }
}
