using LorbeZo.Contracts.Sync;

namespace LorbeZo.Local.Core.Sync;

/// <summary>
/// Nagłówek koperty synchronizacji: nadawca, odbiorca, klucz efemeryczny, nonce, tag i podpis.
/// </summary>
public sealed record SyncEnvelopeHeader(
	int FormatVersion,
	string EnvelopeId,
	Guid PairingId,
	string SenderInstallationId,
	string SenderDeviceName,
	DevicePlatform SenderPlatform,
	string RecipientInstallationId,
	DateTimeOffset CreatedAt,
	string EphemeralPublicKeyPem,
	string NonceBase64,
	string TagBase64,
	string SignatureBase64,
	string? SummaryHint = null);

/// <summary>
/// Plik koperty: nagłówek oraz szyfrogram zapisany jako Base64.
/// </summary>
public sealed record SyncEnvelopeFile(
	SyncEnvelopeHeader Header,
	string CiphertextBase64);
