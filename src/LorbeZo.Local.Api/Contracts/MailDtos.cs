namespace LorbeZo.Local.Api.Contracts;

/// <summary>
/// DTO maila — adresat, temat, treść i ścieżka załącznika.
/// </summary>
public sealed record MailDraftDto(
    string To,
    string Subject,
    string Body,
    string AttachmentPath);

/// <summary>
/// Żądanie otwarcia mail drafta.
/// </summary>
public sealed record OpenMailRequest(
    string To,
    string Subject,
    string Body);

/// <summary>
/// Reply to an open-mail request. Opened only says whether the draft was opened and gives no error
/// detail.
/// </summary>
public sealed record OpenMailResponse(
    bool Opened);

/// <summary>
/// Żądanie odkrycia pliku w systemowym file manager-ze.
/// </summary>
public sealed record RevealRequest(string Path);
