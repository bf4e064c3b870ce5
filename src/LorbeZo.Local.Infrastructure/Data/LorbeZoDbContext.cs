/*
 * Maps the domain types for the catalog, clients, offers, offer numbering, catalog imports, device
 * pairing and package exchange onto SQLite tables through EF Core. Each DbSet property calls
 * Set<T>() on every read instead of holding a field, so all of them share this context's change
 * tracker. OnModelCreating sets, for each entity, its table name, key, indexes, enum-to-string
 * columns, owned column groups, cascade deletes and the scaled-integer converters for money and
 * quantities. The provider and connection come only from the options passed to the constructor.
 */
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Clients;
using LorbeZo.Local.Core.Imports;
using LorbeZo.Local.Core.Offers;
using Microsoft.EntityFrameworkCore;

namespace LorbeZo.Local.Infrastructure.Data;

public sealed class LorbeZoDbContext : DbContext
{
    /// <summary>
    /// No OnConfiguring override exists, so the options must already name the database provider and
    /// connection, or the first query fails.
    /// </summary>
    public LorbeZoDbContext(DbContextOptions<LorbeZoDbContext> options) : base(options)
    {
    }

    /// <summary>Katalog produktów i usług.</summary>
    public DbSet<Product> Products => Set<Product>();
    /// <summary>
    /// Parameter rows hang off a product through ProductId, and the cascade configured on Product
    /// deletes them with it.
    /// </summary>
    public DbSet<ProductParameter> ProductParameters => Set<ProductParameter>();
    /// <summary>
    /// One row per AliasId; several aliases may point to the same product.
    /// </summary>
    public DbSet<ProductIdAlias> ProductIdAliases => Set<ProductIdAlias>();

    /// <summary>Klienci (osoba / firma).</summary>
    public DbSet<Client> Clients => Set<Client>();
    /// <summary>
    /// Investments are linked to a client through ClientId and are deleted in cascade with it.
    /// </summary>
    public DbSet<Investment> Investments => Set<Investment>();

    /// <summary>Lekki indeks list ofert (denormalizacja do szybkich zapytań).</summary>
    public DbSet<OfferIndexEntry> OfferIndex => Set<OfferIndexEntry>();

    /// <summary>Koszty pozycji ofert (osobny aggregate).</summary>
    public DbSet<OfferCostEntry> OfferCosts => Set<OfferCostEntry>();

    /// <summary>Snapshot kosztów zatwierdzonej rewizji — źródło faktu marży.</summary>
    public DbSet<OfferCostSnapshot> OfferCostSnapshots => Set<OfferCostSnapshot>();

    /// <summary>Oferty oczekujące na przywrócenie wcześniejszej rewizji.</summary>
    public DbSet<PendingOfferRestore> PendingOfferRestores => Set<PendingOfferRestore>();

    /// <summary>
    /// Keyed by (Prefix, Year), so there is one counter row per prefix per year.
    /// </summary>
    public DbSet<NumberSequence> NumberSequences => Set<NumberSequence>();
    public DbSet<OfferNumberingSettings> OfferNumbering => Set<OfferNumberingSettings>();
    /// <summary>
    /// Keyed by the full number, so inserting an already issued number fails with a key violation
    /// instead of creating a duplicate.
    /// </summary>
    public DbSet<IssuedOfferNumber> IssuedOfferNumbers => Set<IssuedOfferNumber>();

    /// <summary>
    /// The catalog import sets below have no relationships configured here and are linked only by
    /// id columns such as ImportId and ProductId.
    /// </summary>
    public DbSet<CatalogImportEntry> CatalogImports => Set<CatalogImportEntry>();
    public DbSet<CatalogImportChange> CatalogImportChanges => Set<CatalogImportChange>();
    public DbSet<ImportMappingEntry> ImportMappings => Set<ImportMappingEntry>();
    public DbSet<ProductCodeAlias> ProductCodeAliases => Set<ProductCodeAlias>();
    public DbSet<DuplicateDecisionEntry> DuplicateDecisions => Set<DuplicateDecisionEntry>();
    public DbSet<ProductMergeEntry> ProductMerges => Set<ProductMergeEntry>();

    // Sparowane urządzenia.
    public DbSet<PairedPeerEntry> PairedPeers => Set<PairedPeerEntry>();

    // Wymiana paczek (skrzynka odbiorcza / wychodząca).
    public DbSet<SyncInboxEntry> SyncInbox => Set<SyncInboxEntry>();
    /// <summary>
    /// The inbox and outbox are both keyed by envelope id and indexed by status and time for
    /// queue-style reads.
    /// </summary>
    public DbSet<SyncOutboxEntry> SyncOutbox => Set<SyncOutboxEntry>();
    public DbSet<SyncApplyEntry> SyncApplies => Set<SyncApplyEntry>();
    public DbSet<SyncApplyChange> SyncApplyChanges => Set<SyncApplyChange>();

    /// <summary>
    /// The converters are built before the Product and offer configurations that use them. The
    /// other blocks are independent of one another, so their order does not matter.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder model)
    {
        // Koszty zatwierdzonych rewizji: klucz złożony (oferta + rewizja).
        model.Entity<OfferCostSnapshot>(e =>
        {
            e.ToTable("offer_cost_snapshots");
            // The composite key allows exactly one cost snapshot per revision of an offer; saving
            // a second snapshot for the same pair throws.
            e.HasKey(s => new { s.OfferId, s.Revision });
        });

        // Oferty oczekujące na przywrócenie rewizji: klucz = offerId.
        model.Entity<PendingOfferRestore>(e =>
        {
            e.ToTable("pending_offer_restores");
            // Because OfferId is the key, an offer can have at most one pending restore at a time.
            e.HasKey(s => s.OfferId);
        });

        // Globalne ustawienia numeracji: jeden wiersz o Id = singleton.
        model.Entity<OfferNumberingSettings>(e =>
        {
            e.ToTable("offer_numbering_settings");
            e.HasKey(s => s.Id);
            // Enum columns configured with HasConversion<string>() store member names, not
            // numbers, so renaming an enum member leaves existing rows unreadable.
            e.Property(s => s.Reset).HasConversion<string>();
        });

        // Wydane numery ofert — klucz = pełny numer (idempotentny).
        model.Entity<IssuedOfferNumber>(e =>
        {
            e.ToTable("issued_offer_numbers");
            e.HasKey(n => n.Number);
        });

        // Money i ilości są na modelu domenowym `decimal` (kontrakt biblioteki),
        // ale w SQLite trzymamy je jako INTEGER i skalujemy przez konwerter
        // wartości (ScaledDecimal). Skala stabilna per pole (jednostka domenowa):
        // ceny i kwoty 1/10_000 (4 miejsca), ilość 1/1000 (3 miejsca).
        // Nie cieniujemy typu decimal (czytelność call-sites).
        var price = ScaledDecimal.Converter(ScaledDecimal.PriceScale); // 4 miejsca
        // The nullable variant keeps a missing price as NULL rather than turning it into zero.
        var nullablePrice = ScaledDecimal.NullableConverter(ScaledDecimal.PriceScale);
        // With the quantity scale, a package content of 2.5 is stored as the integer 2500 (2.5 ×
        // 1000).
        var quantity = ScaledDecimal.Converter(ScaledDecimal.QuantityScale); // ilość ma 3 miejsca

        model.Entity<Product>(e =>
        {
            e.ToTable("products");
            e.HasKey(p => p.Id);
            e.Property(p => p.Kind).HasConversion<string>();
            e.Property(p => p.ItemKind).HasConversion<string>();
            e.Property(p => p.PriceType).HasConversion<string>();
            e.Property(p => p.Name).IsRequired();
            e.Property(p => p.SalePriceNet).HasConversion(nullablePrice);
            e.Property(p => p.PurchasePriceNet).HasConversion(nullablePrice);
            // EF Core adds the originally loaded Version to the WHERE clause of UPDATE and DELETE;
            // if the row changed meanwhile, no row matches and SaveChanges throws
            // DbUpdateConcurrencyException.
            e.Property(p => p.Version).IsConcurrencyToken();

            // These indexes are not unique, so several products may share a SKU or EAN.
            e.HasIndex(p => p.Sku);
            e.HasIndex(p => p.Ean);
            // Archived comes first, so queries that filter out archived rows and sort by name can
            // use this index.
            e.HasIndex(p => new { p.Archived, p.Name });

            // Packaging is stored in the products table itself under the explicit column names
            // below; as an optional owned type, it loads as null when all its columns are null.
            e.OwnsOne(p => p.Packaging, pk =>
            {
                pk.Property(x => x.PackageUnit).HasColumnName("package_unit");
                pk.Property(x => x.ContentPerPackage)
                    .HasColumnName("package_content")
                    .HasConversion(quantity);
                pk.Property(x => x.ContentUnit).HasColumnName("package_content_unit");
                pk.Property(x => x.RoundUpToPackages).HasColumnName("package_round_up");
            });

            e.OwnsOne(p => p.AiHints, ai =>
            {
                ai.Property(x => x.WhenToPropose).HasColumnName("ai_when_to_propose");
                ai.Property(x => x.WhenNotToPropose).HasColumnName("ai_when_not_to_propose");
                ai.Property(x => x.RequiredCustomerData).HasColumnName("ai_required_customer_data");
                ai.Property(x => x.Excludes).HasColumnName("ai_excludes");
                ai.Property(x => x.RequiredWith).HasColumnName("ai_required_with");
                ai.Property(x => x.InternalNotes).HasColumnName("internal_notes");
            });
            // Marking AiHints required makes EF Core always materialize it, even when every AI
            // column is null, so code reading it gets no null.
            e.Navigation(p => p.AiHints).IsRequired();

            // WithOne() has no back-navigation; deleting a product deletes its parameters.
            e.HasMany(p => p.Parameters)
                .WithOne()
                .HasForeignKey(p => p.ProductId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<ProductParameter>(e =>
        {
            e.ToTable("product_parameters");
            e.HasKey(p => p.Id);
            e.Property(p => p.Name).IsRequired();
        });

        model.Entity<ProductIdAlias>(e =>
        {
            e.ToTable("product_id_aliases");
            // The index on ProductId supports listing every alias of one product.
            e.HasKey(a => a.AliasId);
            e.HasIndex(a => a.ProductId);
        });

        model.Entity<Client>(e =>
        {
            e.ToTable("clients");
            e.HasKey(c => c.Id);
            e.Property(c => c.Kind).HasConversion<string>();
            e.Property(c => c.Name).IsRequired();
            // Same optimistic concurrency check as for products.
            e.Property(c => c.Version).IsConcurrencyToken();

            e.HasIndex(c => new { c.Archived, c.Name });

            // Deleting a client deletes its investments.
            e.HasMany(c => c.Investments)
                .WithOne()
                .HasForeignKey(i => i.ClientId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<Investment>(e =>
        {
            e.ToTable("investments");
            e.HasKey(i => i.Id);
            e.Property(i => i.Name).IsRequired();
        });

        model.Entity<OfferIndexEntry>(e =>
        {
            e.ToTable("offer_index");
            // Keyed by OfferId, so each offer has at most one index row to overwrite.
            e.HasKey(o => o.OfferId);
            e.Property(o => o.OfferType).HasConversion<string>();
            e.Property(o => o.Status).HasConversion<string>();
            e.Property(o => o.NetTotal).HasConversion(price);
            // Totals use the price scale: 1234.5678 is stored as 12345678 (× 10,000).
            e.Property(o => o.GrossTotal).HasConversion(price);

            // The number index is not unique.
            e.HasIndex(o => o.Number);
            e.HasIndex(o => new { o.Archived, o.UpdatedAt });
            e.HasIndex(o => o.ClientId);
        });

        // Koszty pozycji ofert (aggregate).
        model.Entity<OfferCostEntry>(e =>
        {
            e.ToTable("offer_costs");
            e.HasKey(c => c.Id);
            e.Property(c => c.UnitCost).HasConversion(price);
            // The unique index allows one cost row per line per revision; a second row for the
            // same offer, revision and line fails on save.
            e.HasIndex(c => new { c.OfferId, c.Revision, c.LineId }).IsUnique();
        });

        model.Entity<NumberSequence>(e =>
        {
            e.ToTable("number_sequences");
            e.HasKey(n => new { n.Prefix, n.Year });
        });

        // --- Import katalogu z plików dostawców ------------------------------
        model.Entity<CatalogImportEntry>(e =>
        {
            e.ToTable("catalog_imports");
            e.HasKey(i => i.Id);
            e.Property(i => i.Status).HasConversion<string>();
            // Not unique, so the same file hash can appear in several import rows; the index only
            // speeds up lookup by hash.
            e.HasIndex(i => i.FileSha256);
            e.HasIndex(i => i.Number);
        });

        model.Entity<CatalogImportChange>(e =>
        {
            e.ToTable("catalog_import_changes");
            e.HasKey(c => c.Id);
            e.Property(c => c.Kind).HasConversion<string>();
            e.HasIndex(c => c.ImportId);
            e.HasIndex(c => c.ProductId);
        });

        model.Entity<ImportMappingEntry>(e =>
        {
            e.ToTable("import_mappings");
            // One mapping per supplier key; saving another mapping for the same key collides with
            // the existing row.
            e.HasKey(m => m.SupplierKey);
        });

        model.Entity<ProductCodeAlias>(e =>
        {
            e.ToTable("product_code_aliases");
            // The code is the key, so each code resolves to a single product, while one product
            // may have many codes.
            e.HasKey(a => a.Code);
            e.HasIndex(a => a.ProductId);
        });

        model.Entity<DuplicateDecisionEntry>(e =>
        {
            e.ToTable("duplicate_decisions");
            // One stored decision per pair key.
            e.HasKey(d => d.PairKey);
            e.Property(d => d.Decision).HasConversion<string>();
        });

        model.Entity<ProductMergeEntry>(e =>
        {
            e.ToTable("product_merges");
            e.HasKey(m => m.Id);
            // The index on TargetId lets all merges into one product be found.
            e.HasIndex(m => m.TargetId);
        });

        // --- Sparowane urządzenia -------------------------------------------
        model.Entity<PairedPeerEntry>(e =>
        {
            e.ToTable("paired_peers");
            e.HasKey(p => p.PairingId);
            e.Property(p => p.PeerPlatform).HasConversion<string>();
            e.Property(p => p.Relationship).HasConversion<string>();
            e.Property(p => p.Status).HasConversion<string>();
            // Not unique: several pairings may refer to the same peer installation.
            e.HasIndex(p => p.PeerInstallationId);
        });

        // --- Wymiana paczek --------------------------------------------------
        model.Entity<SyncInboxEntry>(e =>
        {
            e.ToTable("sync_inbox");
            // Keyed by envelope id, so the same envelope cannot be stored twice in the inbox.
            e.HasKey(x => x.EnvelopeId);
            e.Property(x => x.SenderPlatform).HasConversion<string>();
            e.Property(x => x.Status).HasConversion<string>();
            // Status comes first, so reading entries of one status in order of receipt can use
            // this index.
            e.HasIndex(x => new { x.Status, x.ReceivedAt });
            e.HasIndex(x => x.PairingId);
        });

        model.Entity<SyncOutboxEntry>(e =>
        {
            e.ToTable("sync_outbox");
            e.HasKey(x => x.EnvelopeId);
            e.Property(x => x.Status).HasConversion<string>();
            // Status comes first, so outgoing entries of one status can be read in creation order.
            e.HasIndex(x => new { x.Status, x.CreatedAt });
            e.HasIndex(x => x.PairingId);
        });

        model.Entity<SyncApplyEntry>(e =>
        {
            e.ToTable("sync_applies");
            e.HasKey(x => x.Id);
            // Not unique: several apply records may reference the same envelope.
            e.HasIndex(x => x.EnvelopeId);
            e.HasIndex(x => x.AppliedAt);
        });

        model.Entity<SyncApplyChange>(e =>
        {
            e.ToTable("sync_apply_changes");
            e.HasKey(x => x.Id);
            e.Property(x => x.Kind).HasConversion<string>();
            e.HasIndex(x => x.ApplyId);
            // The composite index finds every recorded change to one entity by type and id.
            e.HasIndex(x => new { x.EntityType, x.EntityId });
        });
    }
}
