// Stand-in for TesseractOCR.Pix.Image of the TesseractOCR package: the picture is kept as a temporary PNG file
// that the `tesseract` command reads.
namespace TesseractOCR.Pix;

public sealed class Image : IDisposable
{
    private Image(string file) => File = file;

    internal string File { get; }

    public static Image LoadFromMemory(byte[] bytes)
    {
        // Unlike the package, which decodes the image in memory, this writes a temporary PNG.
        var file = Path.Combine(Path.GetTempPath(), $"tesseract-{Guid.NewGuid():N}.png");
        System.IO.File.WriteAllBytes(file, bytes);
        return new Image(file);
    }

    public void Dispose() => System.IO.File.Delete(File);
}
