/*
 * Seeds an empty database with sample data: a product price list, clients with their investments,
 * and six offers. It also seeds the brand settings with a logo. SeedIfEmptyAsync first checks
 * products, clients and the offer index through a short-lived EF Core context. Only if all three
 * are empty does it write through the repositories, in a fixed order: products, then clients, then
 * offers with an index entry for each. Offers must come after clients because each offer reads the
 * client id and first investment id from the stored clients. Brand seeding runs whether or not the
 * rest is skipped, and has its own guard.
 */
using Microsoft.EntityFrameworkCore;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Clients;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Infrastructure.Data;

namespace LorbeZo.Local.Infrastructure.Demo;

/// <summary>
/// Wypełnia bazę przykładową firmy: cennik, klientów z inwestycjami i sześć ofert.
/// Działa wyłącznie, gdy baza i indeks są puste — kolejne uruchomienia nie dublują danych.
/// </summary>
public sealed class DemoSeeder(
    IDbContextFactory<LorbeZoDbContext> factory,
    ICatalogRepository catalog,
    IClientRepository clients,
    IOfferRepository offers,
    IOfferIndex index,
    IBrandStore brand)
{
    /// <summary>
    /// One static seller snapshot shared by every offer built in Offers and copied field by field
    /// into the brand's SellerProfile, so the offers and the brand settings show the same seller.
    /// </summary>
    private static readonly SellerSnapshot Seller = new()
    {
        CompanyName = "Budmal Sp. z o.o.",
        PersonName = "Marta Kowalczyk",
        PersonRole = "Doradca handlowy",
        Email = "marta.kowalczyk@budmal.example",
        Phone = "+48 500 000 000"
    };

    /// <summary>
    /// Returns true only when products, clients and offers were written on this call. It returns
    /// false when any of the three stores already held rows, even if the brand was seeded on that
    /// call.
    /// </summary>
    public async Task<bool> SeedIfEmptyAsync(CancellationToken cancellationToken)
    {
        // The context serves only the emptiness check. It is disposed at the end of this block,
        // before any writes go through the repositories.
        await using (var db = await factory.CreateDbContextAsync(cancellationToken))
        {
            // The || operator short-circuits, so the first non-empty set stops further queries. A
            // single row in any one of the three is enough to skip the whole sample data set.
            var hasData = await db.Products.AnyAsync(cancellationToken)
                          || await db.Clients.AnyAsync(cancellationToken)
                          || await db.OfferIndex.AnyAsync(cancellationToken);
            // Brand seeding still runs on this path, so a database filled by other means can get
            // brand settings; SeedBrandAsync decides for itself whether to write.
            if (hasData)
            {
                await SeedBrandAsync(cancellationToken);
                // Returns before any product, client or offer is written, so repeated runs do not
                // duplicate data.
                return false;
            }
        }

        // Each product is added one at a time through the repository. Once any product exists, the
        // check above treats the database as already seeded.
        foreach (var product in Products())
            await catalog.AddAsync(product, cancellationToken);

        // Maps client Name to the client returned by AddAsync, not the input object. Offers reads
        // Id and Investments[0].Id from these values. With duplicate names the later client would
        // overwrite the earlier one.
        var byName = new Dictionary<string, Client>();
        // Clients() is enumerated here, after all products have been added, so catalog rows exist
        // before any client or offer.
        foreach (var client in Clients())
            byName[client.Name] = await clients.AddAsync(client, cancellationToken);

        // Offers is lazy. Its name lookups run during this loop, after byName is fully populated.
        foreach (var document in Offers(byName))
        {
            // The document returned by CreateAsync is what gets indexed, so the index entry
            // reflects what the repository stored.
            var stored = await offers.CreateAsync(document, cancellationToken);
            // The offer index is filled here alongside each offer, which is why the emptiness
            // check also counts OfferIndex rows.
            await index.UpsertAsync(stored, cancellationToken);
        }

        // Brand settings go last, after all catalog, client and offer writes have finished.
        await SeedBrandAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Writes brand settings at most once. It uploads the logo asset first because the saved
    /// DocumentDesign refers to the asset's Id.
    /// </summary>
    private async Task SeedBrandAsync(CancellationToken cancellationToken)
    {
        var current = await brand.GetCurrentAsync(cancellationToken);
        // A non-null SavedAt means settings were saved before, by this seeder or by a user. In
        // that case nothing is added, not even the logo asset.
        if (current.SavedAt is not null) return;

        // The asset must exist before SaveAsync, since logo.Id is only known from this call's
        // result.
        var logo = await brand.AddAssetAsync(new NewAsset(
            FileName: "budmal-logo.svg",
            Bytes: System.Text.Encoding.UTF8.GetBytes(DemoLogoSvg),
            Name: "Logo Budmal (demo)",
            Role: BrandAssetRole.Logo,
            Hint: "Nagłówek każdej oferty"), cancellationToken);

        // expectedVersion passes the Version read at the start of this method, tying the save to
        // the settings state that was checked for SavedAt.
        await brand.SaveAsync(new BrandSettings
        {
            Company = new CompanyProfile
            {
                Name = Seller.CompanyName,
                Tagline = "Materiały budowlane i wykończenia (dane demonstracyjne)",
                Address = "ul. Przykładowa 1, 80-000 Gdańsk",
                TaxId = "000-000-00-00",
                Phone = "+48 58 000 00 00",
                Email = "biuro@budmal.example",
                Website = "https://budmal.example"
            },
            Seller = new SellerProfile
            {
                Name = Seller.PersonName,
                Role = Seller.PersonRole,
                Phone = Seller.Phone,
                Email = Seller.Email
            },
            Design = new DocumentDesign { LogoAssetId = logo.Id }
        }, expectedVersion: current.Version, cancellationToken);
    }

    // Prosty wektor: brak osadzonych rastrów i aktywnej treści.
    private const string DemoLogoSvg =
        """<svg xmlns="http://www.w3.org/2000/svg" width="168" height="48" viewBox="0 0 168 48"><rect width="48" height="48" fill="#1E3A5F"/><text x="24" y="33" font-family="Georgia, serif" font-size="26" font-weight="600" fill="#FFFFFF" text-anchor="middle">B</text><text x="60" y="31" font-family="Segoe UI, sans-serif" font-size="18" font-weight="700" letter-spacing="2.5" fill="#1E3A5F">BUDMAL</text></svg>""";

    /// <summary>
    /// Turns (name, value, unit) tuples into parameter objects. Unit is null for unitless values;
    /// for example, ("Kolor", "biały", null) becomes a parameter with no unit.
    /// </summary>
    private static List<ProductParameter> Params(params (string Name, string Value, string? Unit)[] items)
        => items.Select(i => new ProductParameter { Name = i.Name, Value = i.Value, Unit = i.Unit }).ToList();

    /// <summary>
    /// Lazily yields nine catalog entries: materials, labor and transport. Their optional fields
    /// vary: some have no purchase price, manufacturer, AI hints or packaging, and one has no sale
    /// price at all.
    /// </summary>
    private static IEnumerable<Product> Products()
    {
        // Two shared price dates: one for entries imported from price lists, one for entries
        // marked as entered by hand.
        var oct1 = new DateOnly(2026, 10, 1);
        var sep15 = new DateOnly(2026, 9, 15);

        yield return new Product
        {
            Id = "mat-grunt-5l", Kind = ProductKind.Product, ItemKind = ItemKind.Material,
            Name = "Grunt uniwersalny 5 l", Sku = "GR-UNI-05", Manufacturer = "Polbarw",
            Category = "Chemia budowlana", Unit = "szt",
            SalePriceNet = 45.00m, PurchasePriceNet = 31.20m,
            PriceDate = oct1, PriceSource = "Cennik Polbarw (XLSX), import 01.10.2026",
            Parameters = Params(("Pojemność", "5", "l"), ("Zastosowanie", "wnętrza", null)),
            ClientDescription = "Grunt do przygotowania ścian i sufitów przed malowaniem. Wyrównuje chłonność podłoża.",
            AiHints = new ProductAiHints
            {
                WhenToPropose = "Przy malowaniu ścian i sufitów na nowych lub chłonnych podłożach.",
                WhenNotToPropose = "Gdy klient potwierdzi, że powierzchnia była już gruntowana.",
                Excludes = "Nie obejmuje naprawy ubytków ani gładzi.",
                RequiredCustomerData = "Powierzchnia do gruntowania (m²) i rodzaj podłoża."
            }
        };

        yield return new Product
        {
            Id = "mat-farba-biala-10l", Kind = ProductKind.Product, ItemKind = ItemKind.Material,
            Name = "Farba biała 10 l", Sku = "FB-BIA-10", Manufacturer = "Polbarw",
            Category = "Farby", Unit = "szt",
            SalePriceNet = 150.00m, PurchasePriceNet = 108.00m,
            PriceDate = oct1, PriceSource = "Cennik Polbarw (XLSX), import 01.10.2026",
            Parameters = Params(("Pojemność", "10", "l"), ("Kolor", "biały", null), ("Wykończenie", "mat", null)),
            ClientDescription = "Biała farba do ścian i sufitów wewnątrz budynków, wykończenie matowe.",
            AiHints = new ProductAiHints
            {
                WhenToPropose = "Przy malowaniu wnętrz na biało.",
                WhenNotToPropose = "Gdy klient chce kolor inny niż biały lub farbę do łazienki.",
                Excludes = "Nie obejmuje barwienia.",
                RequiredCustomerData = "Powierzchnia do malowania i liczba warstw."
            }
        };

        yield return new Product
        {
            Id = "usl-malowanie-scian", Kind = ProductKind.Service, ItemKind = ItemKind.Labor,
            Name = "Malowanie ścian — robocizna", Sku = "USL-MAL-01", Category = "Robocizna", Unit = "m2",
            SalePriceNet = 25.00m, PurchasePriceNet = 16.00m,
            PriceDate = sep15, PriceSource = "Wprowadzone ręcznie",
            Parameters = Params(("Liczba warstw", "2", null)),
            ClientDescription = "Dwukrotne malowanie ścian wewnętrznych wraz z zabezpieczeniem pomieszczeń.",
            AiHints = new ProductAiHints
            {
                WhenToPropose = "Gdy klient zamawia malowanie wnętrz z wykonaniem.",
                WhenNotToPropose = "Gdy klient zamawia wyłącznie materiały.",
                Excludes = "Nie obejmuje gładzi, napraw tynku ani malowania sufitów.",
                RequiredCustomerData = "Powierzchnia ścian (m²), czy pomieszczenia są umeblowane."
            }
        };

        // Transport has a sale price but no PurchasePriceNet, unlike the materials and painting
        // labor above.
        yield return new Product
        {
            Id = "usl-transport", Kind = ProductKind.Service, ItemKind = ItemKind.Transport,
            Name = "Transport", Sku = "USL-TR-01", Category = "Transport", Unit = "usl",
            SalePriceNet = 120.00m, PriceDate = sep15, PriceSource = "Wprowadzone ręcznie",
            Parameters = Params(("Zasięg", "do 30", "km")),
            ClientDescription = "Dostawa materiałów na adres inwestycji.",
            AiHints = new ProductAiHints
            {
                WhenToPropose = "Gdy oferta zawiera materiały dostarczane przez firmę.",
                WhenNotToPropose = "Gdy klient odbiera materiały sam.",
                Excludes = "Nie obejmuje wniesienia na piętro.",
                RequiredCustomerData = "Adres dostawy i odległość."
            }
        };

        // Packaging states 50 pieces per pallet. RoundUpToPackages is false for every seeded
        // packaging.
        yield return new Product
        {
            Id = "mat-gk-125", Kind = ProductKind.Product, ItemKind = ItemKind.Material,
            Name = "Płyta g-k 12,5 mm", Sku = "GK-125", Manufacturer = "Gipsar",
            Category = "Suche zabudowy", Unit = "szt",
            SalePriceNet = 32.90m, PurchasePriceNet = 24.10m,
            PriceDate = oct1, PriceSource = "Cennik Gipsar (CSV), import 01.10.2026",
            Parameters = Params(("Grubość", "12,5", "mm"), ("Wymiar", "1200 × 2600", "mm")),
            Packaging = new ProductPackaging { PackageUnit = "paleta", ContentPerPackage = 50, ContentUnit = "szt", RoundUpToPackages = false },
            ClientDescription = "Płyta gipsowo-kartonowa do ścian działowych i okładzin.",
            AiHints = new ProductAiHints
            {
                WhenToPropose = "Przy zabudowach ścian i okładzinach.",
                WhenNotToPropose = "Na sufity, jeśli klient wybrał płytę 9,5 mm.",
                Excludes = "Nie obejmuje profili ani wkrętów.",
                RequiredCustomerData = "Powierzchnia zabudowy i wysokość ścian."
            }
        };

        yield return new Product
        {
            Id = "mat-gk-095", Kind = ProductKind.Product, ItemKind = ItemKind.Material,
            Name = "Płyta g-k 9,5 mm", Sku = "GK-095", Manufacturer = "Gipsar",
            Category = "Suche zabudowy", Unit = "szt",
            SalePriceNet = 29.40m, PurchasePriceNet = 21.50m,
            PriceDate = oct1, PriceSource = "Cennik Gipsar (CSV), import 01.10.2026",
            Parameters = Params(("Grubość", "9,5", "mm"), ("Wymiar", "1200 × 2600", "mm")),
            Packaging = new ProductPackaging { PackageUnit = "paleta", ContentPerPackage = 50, ContentUnit = "szt", RoundUpToPackages = false },
            ClientDescription = "Cieńsza płyta gipsowo-kartonowa, m.in. do sufitów podwieszanych.",
            AiHints = new ProductAiHints
            {
                WhenToPropose = "Przy sufitach podwieszanych.",
                WhenNotToPropose = "Do ścian działowych.",
                Excludes = "Nie obejmuje profili ani wkrętów.",
                RequiredCustomerData = "Powierzchnia sufitu."
            }
        };

        // This material has no ClientDescription and no AiHints, so consumers of the catalog see
        // an entry with both left unset.
        yield return new Product
        {
            Id = "mat-klej-c2te-25", Kind = ProductKind.Product, ItemKind = ItemKind.Material,
            Name = "Klej do płytek C2TE 25 kg", Sku = "KL-C2TE-25",
            Category = "Chemia budowlana", Unit = "szt",
            SalePriceNet = 38.50m, PriceDate = oct1, PriceSource = "Cennik Polbarw (XLSX), import 01.10.2026",
            Parameters = Params(("Masa", "25", "kg"), ("Klasa", "C2TE", null)),
            Packaging = new ProductPackaging { PackageUnit = "paleta", ContentPerPackage = 48, ContentUnit = "szt", RoundUpToPackages = false }
        };

        // PriceType is set explicitly to Fixed here. Most other entries leave PriceType at its
        // default.
        yield return new Product
        {
            Id = "usl-wylewka", Kind = ProductKind.Service, ItemKind = ItemKind.Labor,
            Name = "Wylewka samopoziomująca — robocizna", Sku = "USL-WYL-01", Category = "Robocizna", Unit = "m2",
            PriceType = PriceType.Fixed, SalePriceNet = 35.00m,
            PriceDate = sep15, PriceSource = "Wprowadzone ręcznie",
            Parameters = Params(("Grubość warstwy", "5–30", "mm")),
            ClientDescription = "Wykonanie wylewki samopoziomującej na przygotowanym podłożu.",
            AiHints = new ProductAiHints
            {
                WhenToPropose = "Przy wyrównaniu posadzek przed układaniem okładzin.",
                WhenNotToPropose = "Gdy podłoże wymaga skuwania lub naprawy.",
                Excludes = "Nie obejmuje materiału ani gruntowania.",
                RequiredCustomerData = "Powierzchnia (m²) i wymagana grubość warstwy."
            }
        };

        // Individually priced: there is no SalePriceNet and no PriceDate, only a PriceSource. An
        // offer line referencing this product supplies its own unit price.
        yield return new Product
        {
            Id = "usl-sufit-podwieszany", Kind = ProductKind.Service, ItemKind = ItemKind.Labor,
            Name = "Montaż sufitu podwieszanego", Sku = "USL-SUF-01", Category = "Robocizna", Unit = "m2",
            PriceType = PriceType.Individual, PriceSource = "Wycena indywidualna",
            ClientDescription = "Montaż sufitu na ruszcie stalowym, zakres ustalany po oględzinach.",
            AiHints = new ProductAiHints
            {
                WhenToPropose = "Gdy klient pyta o sufit podwieszany.",
                WhenNotToPropose = "Bez oględzin lub wymiarów pomieszczeń.",
                Excludes = "Nie obejmuje instalacji oświetlenia.",
                RequiredCustomerData = "Powierzchnia, wysokość pomieszczenia, rodzaj sufitu."
            }
        };
    }

    /// <summary>
    /// Lazily yields six clients. Each Name must match the names Offers looks up in the byName
    /// dictionary.
    /// </summary>
    private static IEnumerable<Client> Clients()
    {
        // Local helper for investments; the note is optional and left null when omitted.
        static Investment Inv(string name, string address, string? note = null) =>
            new() { Name = name, Address = address, Notes = note };

        yield return new Client
        {
            Id = "cli-anna-wisniewska", Kind = ClientKind.Person, Name = "Anna Wiśniewska",
            ContactPerson = "Anna Wiśniewska", Email = "anna.wisniewska@poczta.example",
            Phone = "600 100 200", Address = "ul. Słoneczna 14, 83-000 Pruszcz Gdański",
            Investments =
            [
                Inv("Dom jednorodzinny", "ul. Słoneczna 14, Pruszcz Gdański", "Dom zamieszkany w trakcie prac")
            ]
        };

        // The only company client, and the only one with two investments. Offers always take
        // Investments[0], so the second investment is never referenced by a seeded offer.
        yield return new Client
        {
            Id = "cli-domar-bud", Kind = ClientKind.Company, Name = "Domar-Bud s.c.",
            ContactPerson = "Piotr Domański", Email = "biuro@domar-bud.example", Phone = "58 300 40 50",
            TaxId = "000-000-00-00", Address = "ul. Magazynowa 2, 80-180 Kowale",
            Investments =
            [
                Inv("Hala magazynowa", "ul. Magazynowa 2, Kowale", "Dostawy z rozładunkiem HDS"),
                Inv("Biuro firmy", "ul. Główna 11, Pruszcz Gdański")
            ]
        };

        yield return new Client
        {
            Id = "cli-ewa-mazur", Kind = ClientKind.Person, Name = "Ewa Mazur",
            Email = "ewa.mazur@poczta.example", Phone = "600 300 400", Address = "ul. Kwiatowa 7, 84-240 Reda",
            Investments = [Inv("Dom", "ul. Kwiatowa 7, Reda", "Poddasze do ocieplenia")]
        };

        yield return new Client
        {
            Id = "cli-jan-nowicki", Kind = ClientKind.Person, Name = "Jan Nowicki",
            Email = "j.nowicki@poczta.example", Phone = "600 500 600",
            Address = "ul. Grunwaldzka 82/5, 80-000 Gdańsk",
            Investments = [Inv("Mieszkanie", "ul. Grunwaldzka 82/5, Gdańsk", "Remont łazienki i kuchni")]
        };

        yield return new Client
        {
            Id = "cli-krzysztof-zielinski", Kind = ClientKind.Person, Name = "Krzysztof Zieliński",
            Email = "k.zielinski@poczta.example", Phone = "600 700 800", Address = "Żukowo",
            Investments = [Inv("Budynek gospodarczy", "Żukowo")]
        };

        yield return new Client
        {
            Id = "cli-tomasz-lewandowski", Kind = ClientKind.Person, Name = "Tomasz Lewandowski",
            Email = "t.lewandowski@poczta.example", Phone = "600 900 100", Address = "ul. Leśna 3, 84-230 Rumia",
            Investments = [Inv("Garaż", "ul. Leśna 3, Rumia")]
        };
    }

    // Sześć ofert: robocza z kompletem bloków, wysłana, przyjęta,
    // w realizacji, odrzucona, zakończona.
    private static IEnumerable<OfferDocument> Offers(IReadOnlyDictionary<string, Client> clients)
    {
        // Oferta robocza z kompletem bloków.
        var demo = DemoData.Offer();
        // Throws KeyNotFoundException if this name is missing from the dictionary, for example
        // after renaming a client in Clients().
        var draftCustomer = clients["Anna Wiśniewska"];
        // The with expression copies the sample offer from DemoData and replaces only the metadata
        // id, client and investment links and timestamps. Everything else comes from
        // DemoData.Offer() unchanged. The five Offer calls that follow build documents from
        // scratch. The offers labelled in progress and completed both use OfferStatus.Accepted and
        // differ only in dates and items.
        yield return demo with
        {
            Metadata = demo.Metadata with
            {
                Id = "off-demo-001",
                ClientId = draftCustomer.Id,
                InvestmentId = draftCustomer.Investments[0].Id,
                CreatedAt = new DateTime(2026, 10, 12, 8, 0, 0, DateTimeKind.Utc),
                UpdatedAt = new DateTime(2026, 10, 12, 8, 42, 0, DateTimeKind.Utc)
            }
        };

        // Wysłana.
        yield return Offer(
            id: "off-demo-002",
            number: "OF/2026/002",
            title: "Materiały do remontu mieszkania",
            type: OfferType.Materials,
            status: OfferStatus.Sent,
            clientName: "Jan Nowicki",
            changed: new DateTime(2026, 10, 10, 13, 18, 0, DateTimeKind.Utc),
            validUntil: new DateOnly(2026, 11, 9),
            [
                Item("l1", "mat-klej-c2te-25", ItemKind.Material, "Klej do płytek C2TE 25 kg", 15, "szt", 38.50m),
                Item("l2", "mat-gk-125", ItemKind.Material, "Płyta g-k 12,5 mm", 30, "szt", 32.90m),
                Item("l3", "mat-farba-biala-10l", ItemKind.Material, "Farba biała 10 l", 6, "szt", 150.00m),
                Item("l4", "mat-grunt-5l", ItemKind.Material, "Grunt uniwersalny 5 l", 5, "szt", 45.00m),
                Item("l5", null, ItemKind.Material, "Taśma do spoinowania płyt g-k", 2, "szt", 18.50m),
                Item("l6", "usl-transport", ItemKind.Transport, "Transport", 1, "usl", 120.00m)
            ]);

        // Przyjęta.
        yield return Offer(
            id: "off-demo-003",
            number: "OF/2026/003",
            title: "Dostawa materiałów z montażem",
            type: OfferType.Mixed,
            status: OfferStatus.Accepted,
            clientName: "Domar-Bud s.c.",
            changed: new DateTime(2026, 10, 8, 7, 5, 0, DateTimeKind.Utc),
            validUntil: new DateOnly(2026, 11, 7),
            [
                Item("l1", "mat-gk-125", ItemKind.Material, "Płyta g-k 12,5 mm", 300, "szt", 32.90m),
                Item("l2", "usl-sufit-podwieszany", ItemKind.Labor, "Montaż sufitu podwieszanego", 180, "m2", 45.00m),
                Item("l3", "usl-transport", ItemKind.Transport, "Transport", 1, "usl", 120.00m),
                Item("l4", null, ItemKind.Fee, "Rozładunek HDS", 1, "usl", 330.00m)
            ]);

        // W realizacji.
        yield return Offer(
            id: "off-demo-004",
            number: "OF/2026/004",
            title: "Tynkowanie pomieszczeń gospodarczych",
            type: OfferType.Services,
            status: OfferStatus.Accepted,
            clientName: "Krzysztof Zieliński",
            changed: new DateTime(2026, 10, 2, 11, 47, 0, DateTimeKind.Utc),
            validUntil: new DateOnly(2026, 11, 1),
            [
                Item("l1", null, ItemKind.Labor, "Tynkowanie ścian — robocizna", 150, "m2", 45.00m)
            ]);

        // Odrzucona.
        yield return Offer(
            id: "off-demo-005",
            number: "OF/2026/005",
            title: "Wylewka posadzki w garażu",
            type: OfferType.Services,
            status: OfferStatus.Rejected,
            clientName: "Tomasz Lewandowski",
            changed: new DateTime(2026, 9, 29, 9, 20, 0, DateTimeKind.Utc),
            validUntil: new DateOnly(2026, 10, 29),
            [
                Item("l1", "usl-wylewka", ItemKind.Labor, "Wylewka samopoziomująca — robocizna", 36, "m2", 35.00m),
                Item("l2", null, ItemKind.Labor, "Przygotowanie podłoża", 36, "m2", 75.00m)
            ]);

        // Zakończona.
        yield return Offer(
            id: "off-demo-118",
            number: "OF/2025/118",
            title: "Ocieplenie poddasza",
            type: OfferType.Mixed,
            status: OfferStatus.Accepted,
            clientName: "Ewa Mazur",
            changed: new DateTime(2025, 12, 15, 7, 30, 0, DateTimeKind.Utc),
            validUntil: new DateOnly(2026, 1, 14),
            [
                Item("l1", null, ItemKind.Material, "Wełna mineralna 15 cm", 120, "m2", 45.00m),
                Item("l2", null, ItemKind.Labor, "Montaż ocieplenia — robocizna", 120, "m2", 55.00m),
                Item("l3", null, ItemKind.Material, "Folia paroizolacyjna", 2, "szt", 150.00m)
            ]);

        // Local function that captures the clients dictionary. It copies the client's and first
        // investment's fields into snapshots, so the offer keeps its own copy of the contact data.
        // The blocks come from OfferTemplates.DefaultBlocks for the offer type.
        OfferDocument Offer(
            string id, string number, string title, OfferType type, OfferStatus status,
            string clientName, DateTime changed, DateOnly validUntil, OfferItem[] items)
        {
            // Name lookup; a name not yielded by Clients() throws KeyNotFoundException here.
            var customer = clients[clientName];
            // Indexing [0] throws for a client with no investments. Every seeded client has at
            // least one.
            var investment = customer.Investments[0];
            // CreatedAt is derived as exactly one day before UpdatedAt. For example, a changed
            // value at 13:18 gives a CreatedAt of 13:18 on the previous day.
            return new OfferDocument(new OfferMetadata
            {
                Id = id, Number = number, Title = title, OfferType = type, Status = status,
                CreatedAt = changed.AddDays(-1), UpdatedAt = changed, ValidUntil = validUntil,
                ClientId = customer.Id, InvestmentId = investment.Id,
                Customer = new PartySnapshot { Name = customer.Name, TaxId = customer.TaxId, Address = customer.Address, Email = customer.Email, Phone = customer.Phone },
                Investment = new InvestmentSnapshot { Name = investment.Name, Address = investment.Address },
                Seller = Seller,
                PaymentTerms = "Przelew 14 dni od daty faktury.",
                Items = items
            }, OfferTemplates.DefaultBlocks(type));
        }
    }

    /// <summary>
    /// Builds one offer line. A null productId marks a free-text line not linked to the catalog,
    /// such as the HDS unloading fee. NameSnapshot and UnitPriceNet are stored as given rather than
    /// read from the product. For example, Item("l2", "mat-gk-125", …, 30, "szt", 32.90m) is 30
    /// pieces at 32.90 net each.
    /// </summary>
    private static OfferItem Item(string id, string? productId, ItemKind kind, string name, decimal quantity, string unit, decimal price) =>
        new() { LineId = id, ProductId = productId, Kind = kind, NameSnapshot = name, Quantity = quantity, Unit = unit, UnitPriceNet = price };
}
