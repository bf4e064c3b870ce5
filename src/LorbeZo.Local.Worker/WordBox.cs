namespace LorbeZo.Local.Worker;

/// <summary>Słowo ze współrzędnymi w punktach, z górnym lewym narożnikiem; Confidence 0..1 tylko z OCR.</summary>
internal sealed record WordBox(string Text, double Left, double Top, double Right, double Bottom, double? Confidence)
{
    /// <summary>
    /// With y growing downward, Bottom lies below Top, so the height is positive.
    /// </summary>
    public double Height => Bottom - Top;
}
