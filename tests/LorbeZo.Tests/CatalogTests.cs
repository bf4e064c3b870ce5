using System.Net;
using System.Net.Http.Json;
using System.Text;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Api.Endpoints;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Imports;
using LorbeZo.Local.Infrastructure.Catalog;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace LorbeZo.Tests;

/// <summary>Catalog jobs C1-C6: products, spreadsheet and PDF imports, duplicates, clients, brand.</summary>
public sealed class CatalogTests
{
    /// <summary>
    /// The price is sent as a string with a decimal comma. version is null on create and the
    /// expected current version on update.
    /// </summary>
    private static object Product(string name, string price, string? sku = null, int? version = null) => new
    {
        kind = "product", itemKind = "material", name, sku, unit = "szt", priceType = "fixed", salePriceNet = price,
        currency = "PLN", taxCode = "23", category = "Chemia budowlana",
        packaging = new { packageUnit = "opak", contentPerPackage = "10", contentUnit = "szt", roundUpToPackages = true },
        aiHints = new { whenToPropose = "Przy montażu" }, parameters = new[] { new { name = "Długość", value = "40", unit = "mm" } },
        version,
    };

    [Fact]
    public async Task Products_are_created_listed_searched_edited_and_archived()
    {
        await using TestApi api = await TestApi.StartAsync();
        ProductDto created = await api.SendAsync<ProductDto>(HttpMethod.Post, "/api/products", Product("Wkręt do drewna 4x40", "0,35"));
        Assert.Equal(1, created.Version);
        // The input "0,35" is returned with a decimal point and two places.
        Assert.Equal("0.35", created.SalePriceNet);
        Assert.Equal("Długość", Assert.Single(created.Parameters).Name);

        // "wkret" without the Polish letter still finds "Wkręt", so the list search must ignore
        // diacritics.
        var listed = await api.GetAsync<List<ProductListItemDto>>("/api/products?q=wkret");
        Assert.Equal(created.Id, Assert.Single(listed).Id);
        // Both words must match even though they are not adjacent in the name.
        var hits = await api.Services.GetRequiredService<ICatalogRepository>().SearchAsync("wkręt drewna", 5, default);
        Assert.Equal(created.Id, Assert.Single(hits).Product.Id);

        // This sends version 1, the version being edited. The edit moves the product to version 2.
        ProductDto edited = await api.SendAsync<ProductDto>(HttpMethod.Put, $"/api/products/{created.Id}", Product("Wkręt do drewna 4x40", "0,399995", version: 1));
        Assert.Equal((2, "0.40"), (edited.Version, edited.SalePriceNet)); // a sixth decimal is rounded to the stored four
        // Version 1 is now stale, so the second edit is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await api.SendAsync(HttpMethod.Put, $"/api/products/{created.Id}", Product("X", "1", version: 1))).StatusCode);

        await api.SendAsync<ProductDto>(HttpMethod.Post, $"/api/products/{created.Id}/archive", new { archived = true });
        // Archived products are hidden unless includeArchived=true.
        Assert.Empty(await api.GetAsync<List<ProductListItemDto>>("/api/products"));
        Assert.Single(await api.GetAsync<List<ProductListItemDto>>("/api/products?includeArchived=true"));

        ReferenceDataResponse reference = await api.GetAsync<ReferenceDataResponse>("/api/reference");
        Assert.Contains(reference.Units, u => u.Code == "szt");
        Assert.Contains(reference.TaxRates, t => t.Code == "23");
    }

    [Fact]
    public async Task A_product_without_a_name_is_refused()
    {
        await using TestApi api = await TestApi.StartAsync();
        HttpResponseMessage response = await api.SendAsync(HttpMethod.Post, "/api/products", Product(" ", "1"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("\"name\"", await response.Content.ReadAsStringAsync());
        Assert.Empty(await api.GetAsync<List<ProductListItemDto>>("/api/products"));
    }

    private static async Task<T> UploadAsync<T>(TestApi api, string url, string fileName, byte[] content, params (string Name, string Value)[] fields)
    {
        using MultipartFormDataContent form = new() { { new ByteArrayContent(content), "file", fileName } };
        // Extra fields travel as separate form parts beside the file.
        foreach ((string name, string value) in fields) form.Add(new StringContent(value), name);
        HttpResponseMessage response = await api.Client.PostAsync(url, form);
        await TestApi.EnsureAsync(response);
        return (await response.Content.ReadFromJsonAsync<T>(TestApi.Json))!;
    }

    /// <summary>
    /// Semicolons, decimal commas and a trailing newline are part of the fixture. The file endpoint
    /// must give it back byte for byte.
    /// </summary>
    private const string PriceList = "Indeks;Nazwa;J.m.;Cena netto\nKL-100;Klej do styropianu 25 kg;szt;42,50\nSIA-200;Siatka elewacyjna 145 g;m2;3,20\n";

    /// <summary>Upload, columns, analysis and apply of all rows, as the import screen does it.</summary>
    private static async Task<(ImportAnalysisDto Analysis, ImportSummaryDto Summary)> ImportAsync(TestApi api, string csv)
    {
        ImportDraftDto draft = await UploadAsync<ImportDraftDto>(api, "/api/imports", "cennik.csv", Encoding.UTF8.GetBytes(csv));
        ImportColumnsDto columns = await api.SendAsync<ImportColumnsDto>(HttpMethod.Post, $"/api/imports/{draft.Id}/columns",
            new ImportColumnsRequest(draft.Sheets[0].Name, 1, "Hurtownia Nowak"));
        ImportAnalysisDto analysis = await api.SendAsync<ImportAnalysisDto>(HttpMethod.Post, $"/api/imports/{draft.Id}/analysis", columns.Suggested);
        ImportSummaryDto summary = await api.SendAsync<ImportSummaryDto>(HttpMethod.Post, $"/api/imports/{draft.Id}/apply",
            new ApplyImportRequest(columns.Suggested, [.. analysis.Candidates.Where(c => c.Selectable).Select(c => c.Row)], true));
        return (analysis, summary);
    }

    [Fact]
    public async Task A_spreadsheet_import_creates_products_and_remembers_the_supplier()
    {
        await using TestApi api = await TestApi.StartAsync();
        var (analysis, summary) = await ImportAsync(api, PriceList);
        Assert.Equal(2, analysis.Counts.New);
        Assert.Equal((CatalogImportStatus.Applied, 2), (summary.Status, summary.Created));

        var products = await api.GetAsync<List<ProductListItemDto>>("/api/products");
        Assert.Contains(products, p => p.Name == "Siatka elewacyjna 145 g" && p.SalePriceNet == "3.20" && p.Unit == "m2");
        Assert.Equal(summary.Id, Assert.Single(await api.GetAsync<List<ImportSummaryDto>>("/api/imports")).Id);
        Assert.Equal(["Hurtownia Nowak"], await api.GetAsync<List<string>>("/api/imports/suppliers"));
        // The stored file must match the upload exactly, newline included.
        Assert.Equal(PriceList, await api.Client.GetStringAsync($"/api/imports/{summary.Id}/file"));
    }

    [Fact]
    public async Task An_import_rerun_changes_only_what_changed_and_undo_restores_it()
    {
        await using TestApi api = await TestApi.StartAsync();
        await ImportAsync(api, PriceList);
        // KL-100's price changes, SIA-200 stays the same, and ZA-300 has no usable price, so the
        // counts are 0 new, 1 update, 1 same.
        var (analysis, summary) = await ImportAsync(api, PriceList.Replace("42,50", "44,90") + "ZA-300;Zaprawa klejowa;szt;,\n");
        Assert.Equal((0, 1, 1), (analysis.Counts.New, analysis.Counts.Update, analysis.Counts.Same));
        Assert.False(analysis.Candidates.Single(c => c.Name == "Zaprawa klejowa").Selectable);
        Assert.Equal(1, summary.Updated);
        string Price(List<ProductListItemDto> all) => all.Single(p => p.Sku == "KL-100").SalePriceNet!;
        Assert.Equal("44.90", Price(await api.GetAsync<List<ProductListItemDto>>("/api/products")));

        ImportSummaryDto undone = await api.SendAsync<ImportSummaryDto>(HttpMethod.Post, $"/api/imports/{summary.Id}/undo");
        Assert.Equal(CatalogImportStatus.Undone, undone.Status);
        var after = await api.GetAsync<List<ProductListItemDto>>("/api/products");
        // ZA-300 was not selectable and created nothing, so undo leaves the same two products.
        Assert.Equal(("42.50", 2), (Price(after), after.Count));
    }

    [Fact]
    public async Task A_pdf_price_list_gives_candidates_and_the_chosen_ones_become_products()
    {
        PdfDocumentBuilder builder = new();
        PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
        PdfPageBuilder page = builder.AddPage(PageSize.A4);
        string[][] table = [["Nazwa", "Ilosc", "J.m.", "Cena"], ["Plyta OSB 18 mm", "12", "m2", "39,90"], ["Wkret do drewna 4x40", "200", "szt", "0,35"]];
        for (int row = 0; row < table.Length; row++)
            for (int cell = 0; cell < 4; cell++)
                page.AddText(table[row][cell], 11, new PdfPoint(new[] { 50, 300, 380, 450 }[cell], 700 - 20 * row), font);

        await using TestApi api = await TestApi.StartAsync();
        PdfImportDto draft = await UploadAsync<PdfImportDto>(api, "/api/imports/pdf", "oferta.pdf", builder.Build());
        // The header row must not come out as a candidate.
        Assert.Equal(["Plyta OSB 18 mm", "Wkret do drewna 4x40"], draft.Candidates.Select(c => c.Name));
        PdfCandidateDto osb = draft.Candidates[0];
        Assert.Equal(("12", "m2", true), (osb.Quantity, osb.Unit, osb.HasPrice));

        ImportSummaryDto summary = await api.SendAsync<ImportSummaryDto>(HttpMethod.Post, $"/api/imports/{draft.Id}/pdf/apply",
            new PdfApplyRequest([new PdfApprovalDto(osb.Index, true)]));
        Assert.Equal((CatalogImportStatus.Applied, 1, 1), (summary.Status, summary.Created, summary.Skipped));
        ProductListItemDto product = Assert.Single(await api.GetAsync<List<ProductListItemDto>>("/api/products"));
        Assert.Equal(("Plyta OSB 18 mm", "m2", "39.90"), (product.Name, product.Unit, product.SalePriceNet));
    }

    [Fact]
    public async Task Duplicates_are_found_decided_undone_and_listed_in_history()
    {
        await using TestApi api = await TestApi.StartAsync();
        ProductDto a = await api.SendAsync<ProductDto>(HttpMethod.Post, "/api/products", Product("Klej do płytek C2TE 25 kg", "38,50"));
        ProductDto b = await api.SendAsync<ProductDto>(HttpMethod.Post, "/api/products", Product("Klej do płytek C2TE 25kg", "39,00"));
        // The names differ only by the space in "25 kg". The product created second is expected as
        // B of the pair.
        Assert.Equal(b.Id, Assert.Single((await api.GetAsync<DuplicateScanDto>("/api/products/duplicates")).Pairs).B.Id);

        await TestApi.EnsureAsync(await api.SendAsync(HttpMethod.Post, "/api/products/duplicates/decisions", new { aId = a.Id, bId = b.Id, decision = "differentProducts" }));
        Assert.Empty((await api.GetAsync<DuplicateScanDto>("/api/products/duplicates")).Pairs);
        var history = await api.GetAsync<List<DuplicateHistoryEntryDto>>("/api/products/duplicates/history");
        Assert.Equal(DuplicateHistoryKind.DecidedDifferent, Assert.Single(history).Kind);

        // Undoing the decision must bring the pair back into the scan.
        await TestApi.EnsureAsync(await api.SendAsync(HttpMethod.Post, "/api/products/duplicates/decisions/undo", new DuplicatePairRequest(a.Id, b.Id)));
        Assert.Single((await api.GetAsync<DuplicateScanDto>("/api/products/duplicates")).Pairs);
    }

    [Fact]
    public async Task A_merge_keeps_the_chosen_fields_and_its_undo_brings_both_products_back()
    {
        await using TestApi api = await TestApi.StartAsync();
        ProductDto target = await api.SendAsync<ProductDto>(HttpMethod.Post, "/api/products", Product("Farba biała 10 l", "150", sku: "FB-10"));
        ProductDto source = await api.SendAsync<ProductDto>(HttpMethod.Post, "/api/products", Product("Farba biała 10l", "145", sku: "FB-10-B"));

        MergeResultDto merged = await api.SendAsync<MergeResultDto>(HttpMethod.Post, "/api/products/merges",
            new { targetId = target.Id, sourceId = source.Id, targetVersion = 1, sourceVersion = 1, fields = new { salePrice = "source" } });
        Assert.Equal("145.00", merged.Target.SalePriceNet);
        // Asking for the merged source returns the target.
        Assert.Equal(target.Id, (await api.GetAsync<ProductDto>($"/api/products/{source.Id}")).Id);
        Assert.Single(await api.GetAsync<List<ProductListItemDto>>("/api/products"));

        await api.SendAsync<ProductDto>(HttpMethod.Post, $"/api/products/merges/{merged.MergeId}/undo");
        var both = await api.GetAsync<List<ProductListItemDto>>("/api/products");
        // The tuples sort by price string, and "145.00" comes before "150.00".
        Assert.Equal([("145.00", source.Id), ("150.00", target.Id)], both.Select(p => (p.SalePriceNet!, p.Id)).Order());
        Assert.Equal(DuplicateHistoryKind.Merge, (await api.GetAsync<List<DuplicateHistoryEntryDto>>("/api/products/duplicates/history"))[0].Kind);
    }

    [Fact]
    public async Task Clients_are_created_edited_archived_and_get_investments_and_offers()
    {
        await using TestApi api = await TestApi.StartAsync(null, "--LocalApi:SeedDemoData=true");
        ClientListItemDto seeded = (await api.GetAsync<List<ClientListItemDto>>("/api/clients")).First();
        Assert.NotEmpty((await api.GetAsync<ClientDto>($"/api/clients/{seeded.Id}")).Offers);

        // version is null on create and the current version on update, as for products.
        object Input(string name, int? version) => new { kind = "company", name, email = "biuro@nowak.example", investments = new[] { new { name = "Hala A" } }, version };
        ClientDto created = await api.SendAsync<ClientDto>(HttpMethod.Post, "/api/clients", Input("Nowak Sp. z o.o.", null));
        ClientDto edited = await api.SendAsync<ClientDto>(HttpMethod.Put, $"/api/clients/{created.Id}", Input("Nowak i Syn Sp. z o.o.", 1));
        Assert.Equal(("Nowak i Syn Sp. z o.o.", 2), (edited.Name, edited.Version));

        InvestmentDto investment = await api.SendAsync<InvestmentDto>(HttpMethod.Post, $"/api/clients/{created.Id}/investments", new { name = "Dom w Gdyni", address = "ul. Morska 5" });
        Assert.Contains((await api.GetAsync<ClientDto>($"/api/clients/{created.Id}")).Investments, i => i.Id == investment.Id);
        // A lowercase fragment of an investment name is enough to find its client.
        Assert.Single(await api.GetAsync<List<ClientListItemDto>>("/api/clients?q=gdyni"));

        await api.SendAsync<ClientDto>(HttpMethod.Post, $"/api/clients/{created.Id}/archive", new { archived = true });
        Assert.DoesNotContain(await api.GetAsync<List<ClientListItemDto>>("/api/clients"), c => c.Id == created.Id);
    }

    [Fact]
    public async Task The_brand_is_seeded_saved_given_assets_and_previewed()
    {
        await using TestApi api = await TestApi.StartAsync(null, "--LocalApi:SeedDemoData=true");
        BrandDto brand = await api.GetAsync<BrandDto>("/api/brand");
        Assert.Equal("Budmal Sp. z o.o.", brand.Company.Name);
        BrandAssetDto logo = Assert.Single(brand.Assets);

        BrandAssetDto photo = await UploadAsync<BrandAssetDto>(api, "/api/brand/assets", "zdjecie.png",
            [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0], ("name", "Zdjęcie"));
        Assert.Equal(("image/png", BrandAssetRole.None), (photo.ContentType, photo.Role));
        BrandAssetDto renamed = await api.SendAsync<BrandAssetDto>(HttpMethod.Put, $"/api/brand/assets/{photo.Id}", new { name = "Marta", role = "sellerPhoto" });
        Assert.Equal(("Marta", BrandAssetRole.SellerPhoto), (renamed.Name, renamed.Role));
        Assert.True((await api.SendAsync<BrandAssetDto>(HttpMethod.Post, $"/api/brand/assets/{photo.Id}/archive", new { archived = true })).Archived);
        // The seeded logo is an SVG.
        Assert.Equal("image/svg+xml", (await api.Client.GetAsync($"/api/brand/assets/{logo.Id}")).Content.Headers.ContentType!.MediaType);

        var design = brand.Design with { BrandColor = "#0A7F3F" };
        BrandDto saved = await api.SendAsync<BrandDto>(HttpMethod.Put, "/api/brand", new SaveBrandRequest(brand.Version, brand.Company, brand.Seller, design));
        Assert.Equal(("#0A7F3F", brand.Version + 1), (saved.Design.BrandColor, saved.Version));
        // The save raised the version, so resending the old one gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await api.SendAsync(HttpMethod.Put, "/api/brand", new SaveBrandRequest(brand.Version, brand.Company, brand.Seller, design))).StatusCode);

        HttpResponseMessage preview = await api.SendAsync(HttpMethod.Post, "/api/brand/preview", new { company = saved.Company, seller = saved.Seller, design, offerType = "materials" });
        await TestApi.EnsureAsync(preview);
        Assert.Contains("Budmal", await preview.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_malicious_svg_loses_its_script()
    {
        await using TestApi api = await TestApi.StartAsync();
        // The event handler, the script and the external reference must all go, while the plain
        // rect stays.
        const string svg = """<svg xmlns="http://www.w3.org/2000/svg" onload="alert(1)"><script>alert(2)</script><rect width="10" height="10" fill="url(https://example.com/wzory.svg#kratka)"/></svg>""";
        BrandAssetDto asset = await UploadAsync<BrandAssetDto>(api, "/api/brand/assets", "logo.svg", Encoding.UTF8.GetBytes(svg), ("role", "logo"));
        // SanitizeNote is expected whenever something was removed.
        Assert.NotNull(asset.SanitizeNote);
        string stored = await api.Client.GetStringAsync($"/api/brand/assets/{asset.Id}");
        Assert.DoesNotContain("script", stored);
        Assert.DoesNotContain("onload", stored);
        Assert.DoesNotContain("example.com", stored);
        Assert.Contains("<rect", stored);
    }
}
