using System.Net;
using System.Net.Http.Json;
using LorbeZo.Local.Api.Contracts;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Demo;
using LorbeZo.Local.Infrastructure.Documents;
using Microsoft.Extensions.DependencyInjection;

namespace LorbeZo.Tests;

/// <summary>Offer jobs O1-O7 and P5 on the demo offers, then the rules they rest on.</summary>
public sealed class OfferTests
{
    private const string Demo = "/api/offers/off-demo-001";

    private static Task<TestApi> StartAsync() => TestApi.StartAsync(null, "--LocalApi:SeedDemoData=true");

    private static Task<OfferDetailDto> OpenAsync(TestApi api, string url = Demo) => api.GetAsync<OfferDetailDto>(url);

    private static object Line(string lineId, string name, string quantity, string price, string unitCost) => new
    {
        lineId, kind = "material", name, quantity, unit = "szt", unitPriceNet = price, discountPercent = "",
        taxCode = "23", unitCost, costSource = "Faktura",
    };

    [Fact]
    public async Task Offers_are_listed_searched_and_filtered()
    {
        await using TestApi api = await StartAsync();
        OfferListResponse all = await api.GetAsync<OfferListResponse>("/api/offers");
        Assert.Equal(6, all.Items.Count);
        Assert.Equal("OF/2026/001", all.Items[0].Number);

        Assert.Equal("OF/2026/001", Assert.Single((await api.GetAsync<OfferListResponse>("/api/offers?q=wisniewska%20sloneczna")).Items).Number);
        Assert.Equal("OF/2026/002", Assert.Single((await api.GetAsync<OfferListResponse>("/api/offers?status=sent")).Items).Number);
        Assert.Equal(2, (await api.GetAsync<OfferListResponse>("/api/offers?offerType=services")).Items.Count);
        Assert.Equal("OF/2026/003", Assert.Single((await api.GetAsync<OfferListResponse>("/api/offers?clientId=cli-domar-bud")).Items).Number);
        Assert.Equal("OF/2025/118", Assert.Single((await api.GetAsync<OfferListResponse>("/api/offers?year=2025")).Items).Number);

        await api.SendAsync<OfferListItemDto>(HttpMethod.Post, $"{Demo}/archive", new { archived = true });
        Assert.Equal(5, (await api.GetAsync<OfferListResponse>("/api/offers")).Items.Count);
        Assert.Equal(6, (await api.GetAsync<OfferListResponse>("/api/offers?includeArchived=true")).Items.Count);
    }

    [Fact]
    public async Task An_offer_is_created_for_a_new_client_or_an_existing_one()
    {
        await using TestApi api = await StartAsync();
        HttpResponseMessage created = await api.SendAsync(HttpMethod.Post, "/api/offers", new
        {
            offerType = "mixed", title = "Remont łazienki",
            newClient = new { kind = "person", name = "Piotr Nowak", email = "p@nowak.example", investmentName = "Łazienka", investmentAddress = "ul. Polna 1, Gdańsk" },
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        OfferDetailDto offer = (await created.Content.ReadFromJsonAsync<OfferDetailDto>(TestApi.Json))!;
        Assert.Equal($"/api/offers/{offer.Id}", created.Headers.Location?.OriginalString);
        Assert.Equal(("Piotr Nowak", "Łazienka", "Budmal Sp. z o.o."), (offer.Customer.Name, offer.Investment.Name, offer.Seller.CompanyName));
        Assert.Contains(offer.Blocks, b => b.Type == "pricing-table");
        Assert.Equal(offer.Id, (await OpenAsync(api, $"/api/offers/{offer.Id}")).Id);

        OfferDetailDto forExisting = await api.SendAsync<OfferDetailDto>(HttpMethod.Post, "/api/offers", new
        {
            offerType = "services", title = "Wiata", clientId = "cli-tomasz-lewandowski", newInvestment = new { name = "Wiata", address = "Rumia" },
        });
        Assert.Equal(("cli-tomasz-lewandowski", "Wiata"), (forExisting.ClientId, forExisting.Investment.Name));
    }

    [Fact]
    public async Task An_offer_opens_with_lines_totals_vat_and_profitability()
    {
        await using TestApi api = await StartAsync();
        OfferDetailDto offer = await OpenAsync(api);
        Assert.Equal(4, offer.Lines.Count);
        Assert.Equal(("5700.00", "636.00", "6336.00"), (offer.Totals.Net, offer.Totals.VatTotal, offer.Totals.Gross));
        Assert.Equal(["23", "8"], offer.Totals.Vat.Select(v => v.TaxCode));
        Assert.Equal(4, offer.Profitability.LinesWithoutCost);

        OfferDetailDto costed = await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Demo}/lines", new
        {
            expected = offer.Version, operationId = "op-costs",
            lines = new[] { Line("l2", "Farba biała 10 l", "6", "150", "100") },
        });
        Assert.Equal(("600.00", "300.00", "50", "33.33"), (costed.Profitability.Cost, costed.Profitability.Profit,
            costed.Profitability.MarkupPercent, costed.Profitability.MarginPercent));
    }

    [Fact]
    public async Task An_offer_is_edited_title_recipient_details_lines_and_blocks()
    {
        await using TestApi api = await StartAsync();
        OfferDetailDto offer = await OpenAsync(api);
        offer = await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Demo}/title", new { expected = offer.Version, operationId = "op-1", title = "Malowanie parteru" });
        offer = await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Demo}/recipient", new { expected = offer.Version, operationId = "op-2", clientId = "cli-ewa-mazur" });
        offer = await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Demo}/details", new
        {
            expected = offer.Version, operationId = "op-3", offerType = "services", title = "Malowanie parteru",
            paymentTerms = "Gotówka", validUntil = "2027-01-31", brief = new { needs = "Salon" },
        });
        Assert.Equal(("Malowanie parteru", "Ewa Mazur", "Gotówka", "services"), (offer.Title, offer.Customer.Name, offer.PaymentTerms, offer.Template.Id));

        offer = await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Demo}/lines", new
        {
            expected = offer.Version, operationId = "op-4",
            lines = new object[]
            {
                Line("l1", "Grunt", "2,5", "40", ""),
                new { lineId = "", productId = "mat-gk-125", kind = "material", name = "Płyta g-k", quantity = "", unit = "szt", unitPriceNet = "32.90", discountPercent = "10", taxCode = "23", unitCost = "",
                    basis = new { requestedQuantity = "100", wastePercent = "10", billingBasis = "content" } },
            },
        });
        Assert.Equal([("2.5", "100.00"), ("110", "3257.10")], offer.Lines.Select(l => (l.Quantity, l.Net)));

        offer = await api.SendAsync<OfferDetailDto>(HttpMethod.Post, $"{Demo}/lines/from-catalog", new { expected = offer.Version, operationId = "op-5", productId = "mat-farba-biala-10l" });
        Assert.Equal(("Farba biała 10 l", "150.00", "108.00"), (offer.Lines[^1].Name, offer.Lines[^1].UnitPriceNet, offer.Lines[^1].UnitCost));

        offer = await api.SendAsync<OfferDetailDto>(HttpMethod.Post, $"{Demo}/blocks", new { expected = offer.Version, operationId = "op-6", afterBlockId = "intro", title = "Gwarancja" });
        Assert.Equal("gwarancja", offer.Blocks[1].Id);
        offer = await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Demo}/blocks/gwarancja", new { expected = offer.Version, operationId = "op-7", markdown = "## Gwarancja\n\n24 miesiące.", hidden = true });
        Assert.True(offer.Blocks[1].Hidden);
        string[] order = [.. offer.Blocks.Select(b => b.Id).Reverse()];
        offer = await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Demo}/blocks/order", new { expected = offer.Version, operationId = "op-8", blockIds = order });
        Assert.Equal(order, offer.Blocks.Select(b => b.Id));
        offer = await api.SendAsync<OfferDetailDto>(HttpMethod.Post, $"{Demo}/blocks/gwarancja/remove", new { expected = offer.Version, operationId = "op-9" });
        Assert.DoesNotContain(offer.Blocks, b => b.Id == "gwarancja");
        Assert.Equal(10, offer.Version.Revision);
    }

    [Fact]
    public async Task An_offer_is_archived_duplicated_and_its_status_changed()
    {
        await using TestApi api = await StartAsync();
        OfferDetailDto source = await OpenAsync(api);
        source = await api.SendAsync<OfferDetailDto>(HttpMethod.Post, $"{Demo}/lines/from-catalog", new { expected = source.Version, operationId = "op-c", productId = "mat-farba-biala-10l" });
        OfferListItemDto archived = await api.SendAsync<OfferListItemDto>(HttpMethod.Post, $"{Demo}/archive", new { archived = true });
        Assert.True(archived.Archived);

        OfferListItemDto copy = await api.SendAsync<OfferListItemDto>(HttpMethod.Post, $"{Demo}/duplicate");
        Assert.Equal(("OF/2026/006", "Malowanie wnętrz z materiałami (kopia)", false), (copy.Number, copy.Title, copy.Archived));
        OfferDetailDto copied = await OpenAsync(api, $"/api/offers/{copy.Id}");
        static int ValidDays(OfferDetailDto o) => o.ValidUntil!.Value.DayNumber - DateOnly.FromDateTime(o.CreatedAt).DayNumber;
        Assert.Equal((source.Profitability.Cost, ValidDays(source)), (copied.Profitability.Cost, ValidDays(copied)));

        OfferDetailDto offer = await OpenAsync(api);
        OfferDetailDto sent = await api.SendAsync<OfferDetailDto>(HttpMethod.Post, $"{Demo}/status", new { expected = offer.Version, operationId = "op-s", status = "sent" });
        Assert.Equal((LorbeZo.Local.Core.Offers.OfferStatus.Sent, true), (sent.Status, sent.Template.Frozen));
        Assert.NotNull(sent.SentAt);
        OfferListItemDto draftCopy = await api.SendAsync<OfferListItemDto>(HttpMethod.Post, $"{Demo}/duplicate");
        Assert.Null((await OpenAsync(api, $"/api/offers/{draftCopy.Id}")).SentAt);
    }

    [Fact]
    public async Task Revisions_are_listed_opened_compared_and_a_restore_makes_a_new_revision()
    {
        await using TestApi api = await StartAsync();
        OfferDetailDto offer = await OpenAsync(api);
        offer = await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Demo}/details", new { expected = offer.Version, operationId = "op-1", offerType = "mixed", title = "Zmieniony", validUntil = "2027-01-31" });

        List<OfferRevisionDto> revisions = await api.GetAsync<List<OfferRevisionDto>>($"{Demo}/revisions");
        Assert.Equal([2, 1], revisions.Select(r => r.Revision));
        OfferHistoryDetailDto first = await api.GetAsync<OfferHistoryDetailDto>($"{Demo}/revisions/1");
        Assert.Equal("Malowanie wnętrz z materiałami", first.Offer.Title);
        OfferHistoryComparisonDto comparison = await api.GetAsync<OfferHistoryComparisonDto>($"{Demo}/revisions/1/comparison");
        Assert.Contains(comparison.Changes, c => c.Label == "Tytuł" && c.After == "Zmieniony");
        Assert.Contains(comparison.Changes, c => c.Label == "Ważna do" && c.After == "31.01.2027");
        Assert.Contains("OF/2026/001", await api.Client.GetStringAsync($"{Demo}/revisions/1/preview/html"));

        OfferDetailDto restored = await api.SendAsync<OfferDetailDto>(HttpMethod.Post, $"{Demo}/revisions/1/restore", new { expected = offer.Version, operationId = "op-r" });
        Assert.Equal((3, "Malowanie wnętrz z materiałami"), (restored.Version.Revision, restored.Title));
        revisions = await api.GetAsync<List<OfferRevisionDto>>($"{Demo}/revisions");
        Assert.Equal((3, 1), (revisions[0].Revision, revisions[0].RestoredFromRevision));
        Assert.Equal("Zmieniony", (await api.GetAsync<OfferHistoryDetailDto>($"{Demo}/revisions/2")).Offer.Title);
    }

    [Fact]
    public async Task The_offer_is_previewed_exported_and_drafted_as_mail()
    {
        await using TestApi api = await StartAsync();
        string html = await api.Client.GetStringAsync($"{Demo}/preview/html");
        Assert.Contains("@font-face{font-family:'IBM Plex Sans'", html);
        Assert.Contains("Malowanie ścian — robocizna", html);

        OfferTextResponse text = await api.GetAsync<OfferTextResponse>($"{Demo}/export/text");
        Assert.Contains("Razem brutto: 6 336,00 zł", text.Text.Replace('\u00A0', ' '));
        ExportFileResponse markdown = await api.SendAsync<ExportFileResponse>(HttpMethod.Post, $"{Demo}/export/markdown");
        Assert.Contains("Malowanie ścian — robocizna", await File.ReadAllTextAsync(markdown.Path));

        MailDraftDto mail = await api.GetAsync<MailDraftDto>($"{Demo}/mail-draft");
        Assert.Equal(("anna.wisniewska@poczta.example", "Oferta OF/2026/001 — Malowanie wnętrz z materiałami"), (mail.To, mail.Subject));
        Assert.Equal(HttpStatusCode.NotImplemented, (await api.SendAsync(HttpMethod.Post, $"{Demo}/pdf")).StatusCode);
    }

    [Fact]
    public async Task Offer_numbering_is_read_previewed_saved_and_used()
    {
        await using TestApi api = await StartAsync();
        int year = DateTime.UtcNow.Year;
        OfferNumberingDto current = await api.GetAsync<OfferNumberingDto>("/api/settings/offer-numbering");
        Assert.Equal("OF/{RRRR}/{NNN}", current.Pattern);

        OfferNumberingDto preview = await api.SendAsync<OfferNumberingDto>(HttpMethod.Post, "/api/settings/offer-numbering/preview", new { pattern = "{SYMBOL}/{RRRR}/{NNN}", reset = "yearly", symbol = "bud" });
        Assert.StartsWith($"BUD/{year}/", preview.Preview);
        await api.SendAsync<OfferNumberingDto>(HttpMethod.Put, "/api/settings/offer-numbering", new { pattern = "{SYMBOL}/{RRRR}/{NNN}", reset = "yearly", symbol = "bud" });
        OfferNumberingDto cleared = await api.SendAsync<OfferNumberingDto>(HttpMethod.Post, "/api/settings/offer-numbering/preview", new { pattern = "{SYMBOL}/{RRRR}/{NNN}", reset = "yearly", symbol = "" });
        Assert.Equal((null, $"ST1/{year}/001"), (cleared.Symbol, cleared.Preview));
        OfferNumberingDto saved = await api.SendAsync<OfferNumberingDto>(HttpMethod.Put, "/api/settings/offer-numbering", new { pattern = "Z/{RRRR}/{NNN}", reset = "yearly", nextNumber = 40 });
        Assert.Equal($"Z/{year}/040", saved.Preview);

        OfferDetailDto offer = await api.SendAsync<OfferDetailDto>(HttpMethod.Post, "/api/offers", new { offerType = "materials", clientId = "cli-ewa-mazur" });
        Assert.Equal($"Z/{year}/040", offer.Number);
        HttpResponseMessage bad = await api.SendAsync(HttpMethod.Post, "/api/settings/offer-numbering/preview", new { pattern = "bez licznika", reset = "yearly" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task A_save_against_a_stale_version_is_refused_with_409()
    {
        await using TestApi api = await StartAsync();
        OfferDetailDto offer = await OpenAsync(api);
        await api.SendAsync<OfferDetailDto>(HttpMethod.Put, $"{Demo}/title", new { expected = offer.Version, operationId = "op-1", title = "Pierwsza" });
        HttpResponseMessage stale = await api.SendAsync(HttpMethod.Put, $"{Demo}/title", new { expected = offer.Version, operationId = "op-2", title = "Druga" });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal("Pierwsza", (await OpenAsync(api)).Title);
    }

    [Fact]
    public async Task An_empty_section_title_or_a_bad_quantity_is_refused_with_the_field_error()
    {
        await using TestApi api = await StartAsync();
        OfferDetailDto offer = await OpenAsync(api);
        HttpResponseMessage noTitle = await api.SendAsync(HttpMethod.Post, $"{Demo}/blocks", new { expected = offer.Version, operationId = "op-1", title = " " });
        Assert.Equal(HttpStatusCode.BadRequest, noTitle.StatusCode);
        Assert.Contains("\"title\"", await noTitle.Content.ReadAsStringAsync());

        HttpResponseMessage badQuantity = await api.SendAsync(HttpMethod.Put, $"{Demo}/lines", new { expected = offer.Version, operationId = "op-2", lines = new[] { Line("l1", "Grunt", "dwa", "40", ""), Line("l2", "Farba", "-2", "150", "") } });
        Assert.Equal(HttpStatusCode.BadRequest, badQuantity.StatusCode);
        string errors = await badQuantity.Content.ReadAsStringAsync();
        Assert.Contains("\"lines[0].quantity\"", errors);
        Assert.Contains("\"lines[1]\"", errors);
        Assert.Equal(1, (await OpenAsync(api)).Version.Revision);
    }

    [Fact]
    public async Task Offer_numbers_run_per_year()
    {
        await using TestApi api = await TestApi.StartAsync();
        var numbers = api.Services.GetRequiredService<OfferNumberGenerator>();
        Assert.Equal("OF/2025/001", await numbers.NextAsync(new DateTime(2025, 12, 31), default));
        Assert.Equal("OF/2026/001", await numbers.NextAsync(new DateTime(2026, 1, 1), default));
        Assert.Equal("OF/2026/002", await numbers.NextAsync(new DateTime(2026, 3, 1), default));
        Assert.Equal("OF/2025/002", await numbers.NextAsync(new DateTime(2025, 6, 1), default));
    }

    [Fact]
    public async Task An_offer_file_round_trips_through_the_serializer_and_the_repository()
    {
        string text = DemoData.OfferMarkdown().Replace("\r\n", "\n");
        OfferDocument parsed = OfferMarkdownSerializer.Parse(text);
        Assert.Equal(text, OfferMarkdownSerializer.Serialize(parsed));

        await using TestApi api = await TestApi.StartAsync();
        var repository = api.Services.GetRequiredService<IOfferRepository>();
        StoredOffer stored = await repository.CreateAsync(parsed, default);
        StoredOffer found = (await repository.FindAsync(stored.Id, default))!;
        Assert.Equal(stored.Version, found.Version);
        Assert.Equal(text, OfferMarkdownSerializer.Serialize(found.Document));
    }
}
