// Stand-in for TesseractOCR.Engine of the TesseractOCR package: recognises a picture by running Debian's
// `tesseract` command (packages tesseract-ocr, tesseract-ocr-pol) with tsv output.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using TesseractOCR.Enums;
using TesseractOCR.Layout;

namespace TesseractOCR;

public sealed class Engine(string dataPath, Language language, EngineMode engineMode) : IDisposable
{
    private readonly Dictionary<string, string> _variables = [];
    private bool _disposed;

    public bool SetVariable(string name, string value)
    {
        _variables[name] = value;
        return true;
    }

    public Page Process(Pix.Image image, PageSegMode pageSegMode)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var start = new ProcessStartInfo("tesseract")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // One thread per page, like the library in-process; OpenMP threads only stall on a busy machine.
        start.Environment["OMP_THREAD_LIMIT"] = "1";
        foreach (var argument in new[] { image.File, "stdout", "--tessdata-dir", dataPath, "-l", Code(language),
                     "--oem", ((int)engineMode).ToString(CultureInfo.InvariantCulture),
                     "--psm", ((int)pageSegMode).ToString(CultureInfo.InvariantCulture) })
            start.ArgumentList.Add(argument);
        foreach (var (name, value) in _variables)
        {
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add($"{name}={value}");
        }
        // The tsv output as a variable, not the `tsv` config file: a component folder holds no configs/.
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add("tessedit_create_tsv=1");

        using var process = System.Diagnostics.Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var tsv = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"tesseract: {error.Result.Trim()}");
        return Parse(tsv);
    }

    private static string Code(Language language) => language switch
    {
        Language.Polish => "pol",
        _ => throw new ArgumentOutOfRangeException(nameof(language)),
    };

    /// <summary>Columns: level page_num block_num par_num line_num word_num left top width height conf text;
    /// level 5 rows are words.</summary>
    private static Page Parse(string tsv)
    {
        var words = new List<(int Block, int Paragraph, int Line, Word Word)>();
        foreach (var row in tsv.Split('\n').Skip(1))
        {
            var cells = row.TrimEnd('\r').Split('\t', 12);
            if (cells.Length < 12 || cells[0] != "5")
                continue;
            int Cell(int i) => int.Parse(cells[i], CultureInfo.InvariantCulture);
            var (left, top) = (Cell(6), Cell(7));
            words.Add((Cell(2), Cell(3), Cell(4), new Word(cells[11],
                float.Parse(cells[10], CultureInfo.InvariantCulture),
                new Rect(left, top, left + Cell(8), top + Cell(9)))));
        }

        var layout = words.GroupBy(w => w.Block).Select(block => new Block(block
                .GroupBy(w => w.Paragraph).Select(paragraph => new Paragraph(paragraph
                    .GroupBy(w => w.Line).Select(line => new TextLine(line.Select(w => w.Word).ToList())).ToList()))
                .ToList()))
            .ToList();
        var mean = words.Count == 0 ? 0f : words.Average(w => w.Word.Confidence) / 100f;
        return new Page(layout, mean);
    }

    public void Dispose()
    {
        _variables.Clear();
        _disposed = true;
    }
}
