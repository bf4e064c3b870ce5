using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeZo.Local.Infrastructure.Licensing;

/// <summary>
/// The claims of the entitlement the licence server signs: who issued it, for which activation (sub) and
/// installation (iid), the licence's own end and the end of the offline window (exp). Dates are JWT numeric dates.
/// </summary>
public sealed record EntitlementClaims
{
    /// <summary>
    /// Starts empty, so a payload with no "features" property still yields an empty list.
    /// </summary>
    private readonly IReadOnlyList<string> _features = [];

    [JsonPropertyName("iss")] public string? Iss { get; init; }
    [JsonPropertyName("sub")] public string? Sub { get; init; }
    [JsonPropertyName("iid")] public string? Iid { get; init; }
    [JsonPropertyName("email")] public string? Email { get; init; }
    [JsonPropertyName("kind")] public string? Kind { get; init; }

    /// <summary>The feature keys (LicenseFeatures); never null.</summary>
    [JsonPropertyName("features")]
    public IReadOnlyList<string> Features { get => _features; init => _features = value ?? []; }

    /// <summary>
    /// Null when the payload has no such claim. Status then words an expired exp as a failed
    /// renewal rather than an ended licence.
    /// </summary>
    [JsonPropertyName("license_valid_until"), JsonConverter(typeof(NumericDateConverter))]
    public DateTimeOffset? LicenseValidUntil { get; init; }

    /// <summary>
    /// Not nullable. A missing exp leaves default(DateTimeOffset), the minimum value, so Status
    /// reports Expired at once.
    /// </summary>
    [JsonPropertyName("exp"), JsonConverter(typeof(NumericDateConverter))]
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>Seconds since 1970-01-01 UTC, as JWT writes dates.</summary>
    private sealed class NumericDateConverter : JsonConverter<DateTimeOffset>
    {
        /// <summary>
        /// Whole seconds only: 86400 reads as one day after the epoch, at offset zero. A string or
        /// a fractional number throws here, and CompactJws.Verify turns that into null.
        /// </summary>
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64());

        /// <summary>
        /// Sub-second precision is dropped on write, so a write-then-read round trip can differ by
        /// less than a second.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
            writer.WriteNumberValue(value.ToUnixTimeSeconds());
    }
}
