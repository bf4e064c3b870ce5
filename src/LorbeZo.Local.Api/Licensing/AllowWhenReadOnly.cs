using Microsoft.AspNetCore.Builder;

namespace LorbeZo.Local.Api.Licensing;

/// <summary>Endpoint marker: the route stays open while the licence is read-only (see <see cref="LicenseGuardMiddleware"/>).</summary>
public sealed class AllowWhenReadOnlyMetadata
{
    public static readonly AllowWhenReadOnlyMetadata Instance = new();
}

public static class LicenseEndpointConventions
{
    /// <summary>Lets the endpoint change data even when the licence does not allow editing.</summary>
    public static TBuilder AllowWhenReadOnly<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder =>
        builder.WithMetadata(AllowWhenReadOnlyMetadata.Instance);
}
