/*
 * Maps the /api/brand routes, all backed by IBrandStore. BrandMapping turns request parts into
 * brand settings and turns stored settings and assets into response DTOs. The preview route builds
 * settings from the request and renders a demo offer through OfferRenderService, without reading
 * the store. The asset routes read stored bytes, accept multipart uploads, edit asset metadata and
 * toggle the archive flag. Reads and saves of the settings both list the assets again, so the two
 * responses share one shape.
 */
using LorbeZo.Local.Core;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Licensing;
using LorbeZo.Local.Infrastructure.Brand;
using LorbeZo.Local.Infrastructure.Demo;
using LorbeZo.Local.Infrastructure.Rendering;
using Microsoft.AspNetCore.Mvc;

namespace LorbeZo.Local.Api.Endpoints;

/// <summary>
/// Brand settings, company assets and the printable preview sample.
/// </summary>
internal static class BrandEndpoints
{
    public static void MapBrandEndpoints(this WebApplication app)
    {
        // The group prefix and tag apply to every route below, so an empty pattern maps to
        // /api/brand itself.
        var group = app.MapGroup("/api/brand").WithTags("Brand");

        group.MapGet("", async (IBrandStore store, CancellationToken ct) =>
            {
                var settings = await store.GetCurrentAsync(ct);
                var assets = await store.ListAssetsAsync(ct);
                return BrandMapping.ToDto(settings, assets);
            })
            .WithName("getBrand");

        // The store receives the request's ExpectedVersion with the new settings. The response is
        // built from the settings the store returns, not from the request.
        group.MapPut("", async (SaveBrandRequest request, IBrandStore store, CancellationToken ct) =>
            {
                var saved = await store.SaveAsync(
                    BrandMapping.ToSettings(request.Company, request.Seller, request.Design),
                    request.ExpectedVersion, ct);
                var assets = await store.ListAssetsAsync(ct);
                return BrandMapping.ToDto(saved, assets);
            })
            .WithName("saveBrand");

        // Renders a bundled starter offer with the posted brand, without
        // touching any stored offer — backs the brand step's live preview.
        group.MapPost("/preview", async (BrandPreviewRequest request,
                OfferRenderService rendering, CancellationToken ct) =>
            {
                // These settings come only from the request body, so unsaved edits appear in the
                // preview.
                var settings = BrandMapping.ToSettings(request.Company, request.Seller, request.Design);
                var sample = DemoData.Sample(request.OfferType);
                var html = await rendering.RenderAsync(sample, ct, settings);
                return Results.Content(html, "text/html; charset=utf-8");
            })
            .WithName("previewBrand")
            .AllowWhenReadOnly()
            .Produces<string>(StatusCodes.Status200OK, "text/html");

        // Company-asset endpoints.
        group.MapGet("/assets/{assetId}", async (string assetId, IBrandStore store, CancellationToken ct) =>
            {
                // A null result from the store becomes a 404. Otherwise the stored bytes are
                // returned with the content type the store recorded.
                var content = await store.ReadAssetAsync(assetId, ct);
                return content is null
                    ? Results.NotFound()
                    : Results.File(content.Bytes, content.ContentType);
            })
            .WithName("getBrandAssetContent");

        // Antiforgery is disabled for this multipart upload.
        group.MapPost("/assets", async (IFormFile file, [FromForm] string? name,
                [FromForm] string? role, [FromForm] string? hint,
                IBrandStore store, CancellationToken ct) =>
            {
                // The declared length is checked before any copying, so an oversized file fails
                // with a validation error keyed "file" and is never buffered.
                if (file.Length > FileBrandStore.MaxAssetBytes)
                    throw Invalid("file", "Plik jest za duży (limit 5 MB).");
                // The whole upload is buffered in memory because NewAsset takes the content as a
                // byte array.
                using var memory = new MemoryStream();
                await file.CopyToAsync(memory, ct);
                // When parsing yields null, the role falls back to the enum's default value.
                var assetRole = DecimalInput.ParseEnum<BrandAssetRole>(role, "role")
                                ?? default;
                // A missing or whitespace-only name falls back to the file name without its
                // extension; for example, "logo.png" becomes "logo". The full file name is still
                // passed to the store separately.
                var label = string.IsNullOrWhiteSpace(name)
                    ? Path.GetFileNameWithoutExtension(file.FileName)
                    : name;
                var created = await store.AddAssetAsync(
                    new NewAsset(file.FileName, memory.ToArray(), label, assetRole, hint), ct);
                return BrandMapping.ToDto(created);
            })
            .WithName("uploadBrandAsset")
            .DisableAntiforgery();

        // Only name, role and hint are forwarded to the store. The response is the DTO of the
        // asset the store returns.
        group.MapPut("/assets/{assetId}", async (string assetId, UpdateBrandAssetRequest request,
                IBrandStore store, CancellationToken ct) =>
            {
                var updated = await store.UpdateAssetAsync(assetId, request.Name, request.Role,
                    request.Hint, ct);
                return BrandMapping.ToDto(updated);
            })
            .WithName("updateBrandAsset");

        // The flag comes from the body, so this one route both archives and restores an asset.
        group.MapPost("/assets/{assetId}/archive", async (string assetId,
                ArchiveBrandAssetRequest request, IBrandStore store, CancellationToken ct) =>
            {
                var archived = await store.SetAssetArchivedAsync(assetId, request.Archived, ct);
                return BrandMapping.ToDto(archived);
            })
            .WithName("archiveBrandAsset");
    }

    /// <summary>
    /// Builds a validation exception that maps a single field to a single message, for example
    /// "file" to a one-element array.
    /// </summary>
    private static DomainValidationException Invalid(string field, string message)
        => new(new Dictionary<string, string[]> { [field] = new[] { message } });
}
