/*
 * Record naming a referenced file with its SHA-256 string and optional note.
 */
namespace LorbeZo.Local.Core.Sync;

public sealed record MobileReferenceFileDto(
    string FileName,
    string Sha256,
    string? Note = null);
