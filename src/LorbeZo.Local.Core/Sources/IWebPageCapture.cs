namespace LorbeZo.Local.Core.Sources;

/// <summary>
/// Reads the text of one public web page into a local record (ADR-002) —
/// the app does the reading itself rather than forwarding a link to the analyst (ADR-009).
/// </summary>
public interface IWebPageCapture
{
    /// <summary>
    /// The page's text, or a failure with a reason (ADR-042): refused names why — behind a
    /// login, bot protection or a paywall — and says to add the file itself; an empty or
    /// unreachable page is a plain failure.
    /// </summary>
    Task<WebCapture> CaptureAsync(Uri url, CancellationToken cancellationToken);
}
