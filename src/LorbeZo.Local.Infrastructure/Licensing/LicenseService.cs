using System.Reflection;
using LorbeZo.Contracts.App;
using LorbeZo.Contracts.Licensing;

namespace LorbeZo.Local.Infrastructure.Licensing;

/// <summary>
/// Entitlement lifecycle. Pure logic — network and secret protection are injected, so this
/// is the same code the tests drive. State is always derived from a persisted record plus
/// the injected clock; nothing is cached, so a process restart gives the same answer.
/// </summary>
public sealed class LicenseService
{
    private readonly LicenseOptions _options;
    private readonly LicenseStore _store;
    private readonly ISecretProtector _protector;
    private readonly ILicenseClient? _client;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Trusted verification keys, looked up by kid with ordinal, case-sensitive comparison.
    /// </summary>
    private readonly Dictionary<string, System.Security.Cryptography.ECDsa> _trusted;

    // One action at a time: a double-clicked "Odśwież" must not double-bind.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// A successful renewal counts as fresh for this long; see RenewalDue.
    /// </summary>
    private static readonly TimeSpan RenewEvery = TimeSpan.FromHours(24);
    /// <summary>
    /// The minimum wait after a failed attempt before RenewalDue allows another one.
    /// </summary>
    private static readonly TimeSpan RetryEvery = TimeSpan.FromHours(1);

    /// <summary>
    /// Clocks on these machines drift and jump. A small backwards step after an NTP sync is
    /// noise, not fraud — ten minutes of slack avoids locking a paying customer out over it.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    public LicenseService(LicenseOptions options, LicenseStore store, ISecretProtector protector,
        ILicenseClient? client, TimeProvider clock)
    {
        _options = options;
        _store = store;
        _protector = protector;
        _client = client;
        _clock = clock;
        // Embedded keys come first, then configured ones. ToDictionary throws on a repeated kid,
        // so a configured key cannot replace an embedded one with the same id; construction fails
        // instead.
        _trusted = EmbeddedKeys()
            .Concat(options.TrustedKeys)
            .ToDictionary(k => k.Key, k =>
            {
                var ecdsa = System.Security.Cryptography.ECDsa.Create()!;
                // Throws on malformed PEM, which also fails construction.
                ecdsa.ImportFromPem(k.Value);
                return ecdsa;
            }, StringComparer.Ordinal);
    }

    public LicenseMode Mode => _options.Mode;

    /// <summary>
    /// The entitlement state now. Never touches the network — starting the shell must not
    /// wait on it. A tampered or unreadable record is treated as broken (so the owner can
    /// repair it), not silently ignored.
    /// </summary>
    public LicenseStatus Status()
    {
        // Development mode never reads the store and grants every feature.
        if (_options.Mode == LicenseMode.Development)
        {
            return new LicenseStatus(LicenseState.Development, null, null, null, null, null,
                LicenseFeatures.All, null, null);
        }

        var record = _store.Load();
        var now = _clock.GetUtcNow();
        var claims = Verify(record);

        if (claims is null)
        {
            // When the claims cannot be verified, only the message stored with
            // "activation_released" is shown. Any other stored error is left out.
            return new LicenseStatus(LicenseState.Broken, record.Email, null, null, null,
                record.RevokedCode == "activation_released" ? record.LastError : null,
                [], null, null);
        }

        DateTimeOffset? validUntil = claims.LicenseValidUntil;
        DateTimeOffset offlineUntil = claims.ExpiresAt;

        // Despite its name, this builds every non-Development result, including Valid and
        // GracePeriod, and carries the verified claims.
        LicenseStatus Broken(LicenseState state, string? message = null) =>
            new(state, claims.Email, validUntil, offlineUntil, record.LastSuccessAt,
                message, claims.Features, record.KeySuffix, claims.Kind);

        // Revocation is checked before the clock and the expiry. "activation_released" maps to
        // Broken; any other code maps to Expired.
        if (record.RevokedCode is not null)
        {
            return record.RevokedCode == "activation_released"
                ? Broken(LicenseState.Broken, record.LastError)
                : Broken(LicenseState.Expired, record.LastError);
        }

        // Backwards jump measured against the furthest-forward reading ever trusted. This comes
        // after the revocation check on purpose: a clock problem must not mask a real revocation.
        if (record.MaxSeenAt is { } seen && now < seen - ClockTolerance)
        {
            // With MaxSeenAt at 12:00, a clock reading of 11:51 still passes and 11:49 fails.
            return Broken(LicenseState.Expired,
                "Zegar systemowy jest cofnięty względem ostatniego uruchomienia. " +
                "Połącz się z internetem, aby odnowić licencję.");
        }

        // exp marks the end of the offline window. The licence's own end only picks the message: a
        // validUntil at or before now means the subscription ended.
        if (now >= offlineUntil)
        {
            // Either the subscription ended or the renewal chain died — the copy differs, the
            // outcome does not.
            return Broken(LicenseState.Expired, validUntil is { } u && u <= now
                ? "Licencja wygasła. Odnów ją u dostawcy — oferty możesz nadal przeglądać i eksportować."
                : "Nie udało się odnowić licencji przez 7 dni. Połącz się z internetem — " +
                  "oferty możesz nadal przeglądać i eksportować.");
        }

        // A failed attempt newer than the last success, with its error still kept, means renewals
        // are failing before exp is reached. That gives GracePeriod with the error. A success
        // clears LastError, so the next status is Valid.
        var stale = record.LastAttemptAt is { } attempt
                    && (record.LastSuccessAt is null || attempt > record.LastSuccessAt)
                    && record.LastError is not null;

        return Broken(stale ? LicenseState.GracePeriod : LicenseState.Valid,
            stale ? record.LastError : null);
    }

    /// <summary>Binds this installation. The credential is protected before it touches disk.</summary>
    public async Task<LicenseStatus> ActivateAsync(string email, string licenseKey, CancellationToken ct)
    {
        // This check runs before the gate is taken, so a missing client never waits behind another
        // action.
        var client = _client ?? throw new LicenseServerException("network",
            "Serwer licencji nie jest skonfigurowany.", reachedServer: false);
        await _gate.WaitAsync(ct);
        try
        {
            var current = _store.Load();
            // The stored installation id is reused, so activation binds the existing installation.
            var response = await client.ActivateAsync(new ActivationRequest(
                email.Trim(), licenseKey.Trim(), AppVersion,
                current.InstallationId, Environment.MachineName, Environment.OSVersion.VersionString), ct);

            var now = _clock.GetUtcNow();
            // MaxSeenAt is set to now, not maxed with the old value, so a successful activation
            // resets the rollback floor.
            var updated = current with
            {
                Email = email.Trim(),
                KeySuffix = KeySuffix(licenseKey),
                ActivationId = response.ActivationId,
                ProtectedCredential = _protector.Protect(response.DeviceCredential),
                Entitlement = response.Entitlement,
                LastAttemptAt = now, LastSuccessAt = now, LastError = null, RevokedCode = null,
                MaxSeenAt = now,
            };
            // Verified before Save, so an untrusted or mismatched receipt never replaces the
            // stored one.
            if (Verify(updated) is null)
            {
                throw new LicenseServerException("untrusted",
                    "Odpowiedź serwera licencji nie ma zaufanego podpisu.", reachedServer: true);
            }
            _store.Save(updated);
            // Status reloads from the store, so the result reflects what was just saved.
            return Status();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// One renewal attempt. None of the failure modes clear the entitlement: a dead network
    /// is expected, and "the server says no" is recorded so the receipt stays actionable.
    /// </summary>
    public async Task<LicenseStatus> RenewAsync(CancellationToken ct)
    {
        // Returns without taking the gate and without recording an attempt.
        if (_options.Mode == LicenseMode.Development || _client is null) return Status();

        await _gate.WaitAsync(ct);
        try
        {
            var current = _store.Load();
            string? credential = current.ProtectedCredential is null
                ? null : _protector.Unprotect(current.ProtectedCredential);
            // There is nothing to renew without an activation id or a recoverable credential. No
            // attempt is recorded, so RenewalDue can keep returning true.
            if (current.ActivationId is null || credential is null) return Status();

            // Taken before the network call, so LastAttemptAt and LastSuccessAt mark when the
            // attempt started.
            var now = _clock.GetUtcNow();
            try
            {
                var response = await _client.RenewAsync(new RenewalRequest(
                    current.ActivationId, credential, AppVersion, current.InstallationId), ct);
                var updated = current with
                {
                    Entitlement = response.Entitlement, LastAttemptAt = now,
                    LastSuccessAt = now, LastError = null, RevokedCode = null,
                };
                // A response that fails verification keeps the previous entitlement and records
                // the error instead. That branch does not advance MaxSeenAt.
                _store.Save(Verify(updated) is not null
                    ? updated with { MaxSeenAt = Max(current.MaxSeenAt, now) }
                    : current with
                    {
                        LastAttemptAt = now,
                        LastError = "Odpowiedź serwera licencji nie ma zaufanego podpisu.",
                    });
            }
            catch (LicenseServerException ex) when (!ex.ReachedServer || ex.Code == "too_many_attempts")
            {
                // Transient. A dead network or a 429 must not burn the grace window or mark
                // the entitlement revoked — only this failed attempt is recorded.
                _store.Save(current with
                {
                    LastAttemptAt = now, LastError = ex.Message,
                    MaxSeenAt = Max(current.MaxSeenAt, now),
                });
            }
            catch (LicenseServerException ex)
            {
                // Any other refusal from the server stores its code as RevokedCode. Status then
                // stops at the revocation check, and RenewalDue returns false until a new
                // activation clears the code.
                _store.Save(current with
                {
                    LastAttemptAt = now, LastError = ex.Message, RevokedCode = ex.Code,
                    MaxSeenAt = Max(current.MaxSeenAt, now),
                });
            }
            // Still inside the gate; Status itself takes no lock.
            return Status();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Frees the device so the licence can be moved. An activation the server has already
    /// released still clears the local receipt.
    /// </summary>
    public async Task<LicenseStatus> ReleaseAsync(CancellationToken ct)
    {
        var client = _client ?? throw new LicenseServerException("network",
            "Serwer licencji nie jest skonfigurowany.", reachedServer: false);
        await _gate.WaitAsync(ct);
        try
        {
            var current = _store.Load();
            string? credential = current.ProtectedCredential is null
                ? null : _protector.Unprotect(current.ProtectedCredential);
            // Without an activation id or a readable credential, the server is not told, but the
            // local receipt is still cleared.
            if (current.ActivationId is not null && credential is not null)
            {
                try
                {
                    await client.ReleaseAsync(new ReleaseRequest(
                        current.ActivationId, credential, current.InstallationId), ct);
                }
                catch (LicenseServerException ex) when (ex.Code == "activation_released")
                {
                    // Already-freed activation: the client-side clear is enough.
                }
                // Other failures propagate — the receipt is still kept, so a retry is possible.
            }

            // The fresh record keeps only the installation id, the email and MaxSeenAt. Carrying
            // MaxSeenAt keeps the rollback floor across a release. With no entitlement, Status
            // then reports Broken.
            _store.Save(new LicenseRecord
            {
                InstallationId = current.InstallationId, Email = current.Email,
                MaxSeenAt = current.MaxSeenAt,
            });
            return Status();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Whether a renewal attempt would make sense right now. Bounds the background job.</summary>
    public bool RenewalDue()
    {
        if (_options.Mode == LicenseMode.Development || _client is null) return false;
        var record = _store.Load();
        // A revoked record is never retried in the background; only a new activation clears
        // RevokedCode.
        if (record.ActivationId is null || record.RevokedCode is not null) return false;
        var now = _clock.GetUtcNow();
        // After a failure, wait RetryEvery before trying again.
        if (record.LastAttemptAt is { } last && record.LastError is not null && now - last < RetryEvery)
            return false;
        // Within RenewEvery of a success, renew only if exp is less than two days away. Example: a
        // success 3 hours ago with exp in 30 hours gives true; exp in 5 days gives false. A
        // receipt that no longer verifies gives false.
        if (record.LastSuccessAt is { } success && now - success < RenewEvery)
            return Verify(record) is { } claims && claims.ExpiresAt - now < TimeSpan.FromDays(2);
        // Reached when there has been no success yet, or the last one is at least RenewEvery old.
        return true;
    }

    /// <summary>Records "the process is up". This is what makes the clock-rollback check work.</summary>
    public void Touch()
    {
        if (_options.Mode == LicenseMode.Development) return;
        var record = _store.Load();
        var now = _clock.GetUtcNow();
        // MaxSeenAt only moves forward, and the write is skipped when it would not change.
        if (record.MaxSeenAt is { } seen && now <= seen) return;
        _store.Save(record with { MaxSeenAt = now });
    }

    /// <summary>Null when the receipt is unsigned, for another installation, or from an unknown key.</summary>
    private EntitlementClaims? Verify(LicenseRecord record)
    {
        // Both values are required; the sub claim is matched against ActivationId.
        if (record.Entitlement is null || record.ActivationId is null) return null;
        var claims = CompactJws.Verify<EntitlementClaims>(record.Entitlement, _trusted);
        // iss, iid and sub tie the token to this issuer, installation and activation. A validly
        // signed receipt copied from another installation is rejected.
        return claims is { Iss: "lorbezo-license" }
               && claims.Iid == record.InstallationId
               && claims.Sub == record.ActivationId
            ? claims
            : null;
    }

    private static string KeySuffix(string key)
    {
        // Keep letters too — "HM-7K2Q" is not more secret than its tail. Last four alphanumeric only.
        var tail = new string(key.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        // Example: "hm-7k2q-ab9x" becomes "HM7K2QAB9X" and is stored as "AB9X". A key with four or
        // fewer letters and digits is kept whole.
        return tail.Length <= 4 ? tail : tail[^4..];
    }

    /// <summary>
    /// A null stored value yields b.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset? a, DateTimeOffset b) =>
        a is { } v && v > b ? v : b;

    /// <summary>
    /// Build metadata after "+" is dropped, so "1.4.0+abc123" is sent as "1.4.0". Without the
    /// attribute the value is "0.0.0".
    /// </summary>
    private static string AppVersion =>
        typeof(LicenseService).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// The keys compiled into the shell as embedded resources.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> EmbeddedKeys()
    {
        // The rest of the resource name after this prefix becomes the kid:
        // "LorbeZo.LicenseKeys.k1" is trusted under "k1".
        const string resourcePrefix = "LorbeZo.LicenseKeys.";
        var assembly = typeof(LicenseService).Assembly;
        foreach (var name in assembly.GetManifestResourceNames()
                                     .Where(n => n.StartsWith(resourcePrefix, StringComparison.Ordinal)))
        {
            // Read lazily, one resource at a time, as the constructor's ToDictionary enumerates.
            // The stream is not null because the name came from GetManifestResourceNames.
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
            yield return new KeyValuePair<string, string>(name[resourcePrefix.Length..], reader.ReadToEnd());
        }
    }
}
