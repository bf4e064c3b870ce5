/*
 * Carries a health check's status text and version string as an immutable record.
 */
namespace LorbeZo.Contracts;

public sealed record HealthResponse(string Status, string Version);
