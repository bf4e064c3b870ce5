namespace LorbeZo.Local.Worker;

/// <summary>
/// Usuwa z obrazu strony długie poziome i pionowe linie (ramki tabel), aby nie zlewały się
/// ze słowami przy rozpoznawaniu pisma.
/// </summary>
internal static class TableLines
{
    /// <summary>Piksel o średniej jasności poniżej tej wartości uchodzi za tusz.</summary>
    public const int InkThreshold = 140;

    /// <summary>Najkrótsze ciągłe odcinki tuszu (w pikselach) uznawane za linie poziome i pionowe.</summary>
    public const int MinHorizontalRun = 150;
    public const int MinVerticalRun = 100;

    /// <summary>Zamienia piksele linii na białe w buforze 4-bajtowym i zwraca ich liczbę.</summary>
    public static int Remove(byte[] pixels, int width, int height, int stride)
    {
        // Ink is classified once, before any whitening, so both passes read the original pixels.
        var ink = new bool[width * height];
        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            for (var x = 0; x < width; x++)
            {
                var i = row + x * 4; // średnia z trzech kanałów koloru
                // Integer average over the first three bytes of a 4-byte pixel; the fourth byte is
                // never read or changed. Example: (100+150+160)/3 = 136, which is below 140, so it
                // counts as ink.
                ink[y * width + x] = (pixels[i] + pixels[i + 1] + pixels[i + 2]) / 3 < InkThreshold;
            }
        }

        // A separate mask keeps the vertical pass reading ink rather than results, and a pixel on
        // both kinds of line is whitened and counted once.
        var lines = new bool[width * height];
        for (var y = 0; y < height; y++)
        {
            var on = -1;
            // The loop runs one step past the last column, where set is false, so a run touching
            // the right edge is still closed and measured.
            for (var x = 0; x <= width; x++)
            {
                var set = x < width && ink[y * width + x];
                if (set && on < 0) on = x;
                else if (!set && on >= 0)
                {
                    // A run of exactly MinHorizontalRun pixels is treated as a line.
                    if (x - on >= MinHorizontalRun)
                        Array.Fill(lines, true, y * width + on, x - on);
                    on = -1;
                }
            }
        }

        for (var x = 0; x < width; x++)
        {
            var on = -1;
            for (var y = 0; y <= height; y++)
            {
                var set = y < height && ink[y * width + x];
                if (set && on < 0) on = y;
                else if (!set && on >= 0)
                {
                    if (y - on >= MinVerticalRun)
                        for (var yy = on; yy < y; yy++)
                            lines[yy * width + x] = true;
                    on = -1;
                }
            }
        }

        var removed = 0;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (lines[y * width + x])
                {
                    var i = y * stride + x * 4;
                    pixels[i] = pixels[i + 1] = pixels[i + 2] = 255;
                    removed++;
                }

        return removed;
    }
}
