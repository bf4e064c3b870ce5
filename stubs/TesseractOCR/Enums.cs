// Stand-in for the enums of the TesseractOCR package (TesseractOCR.Enums): only the values the worker uses.
// The numbers are the ones the `tesseract` command takes (--oem, --psm).
namespace TesseractOCR.Enums;

public enum Language
{
    Polish
}

public enum EngineMode
{
    LstmOnly = 1
}

public enum PageSegMode
{
    SingleBlock = 6
}
