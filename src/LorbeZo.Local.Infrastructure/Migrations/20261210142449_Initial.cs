/*
 * Builds the whole local SQLite schema. It creates a table per stored entity, their indexes, and
 * the FTS5 virtual table product_search, which sits outside the EF model. Up creates the
 * independent tables first, then investments and product_parameters, the two tables with foreign
 * keys, then the indexes, then the FTS table. In product_search, product_id is UNINDEXED, so it is
 * stored for lookups but MATCH never searches it. Down drops everything, taking dependent tables
 * before the tables they reference. Dates live in TEXT columns and flags in INTEGER columns. Most
 * keys are TEXT; five tables use autoincrement INTEGER ids and two use composite keys.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace LorbeZo.Local.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Records changes made by catalogue imports. ImportId and ProductId are nullable and
            // carry no foreign key, so deleting an import or a product leaves these rows in place.
            // Kind is required, while BeforeJson is nullable.
            migrationBuilder.CreateTable(
                name: "catalog_import_changes",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ImportId = table.Column<string>(type: "TEXT", nullable: true),
                    ProductId = table.Column<string>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    Row = table.Column<int>(type: "INTEGER", nullable: false),
                    VersionAfter = table.Column<int>(type: "INTEGER", nullable: false),
                    BeforeJson = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // With Sqlite:Autoincrement, SQLite never reuses the id of a deleted row, so
                    // ids only grow.
                    table.PrimaryKey("PK_catalog_import_changes", x => x.Id);
                });

            // Id is the TEXT key, while Number is a separate integer that is indexed below but not
            // unique. Status is required, and AppliedAt and UndoneAt are nullable.
            migrationBuilder.CreateTable(
                name: "catalog_imports",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    Number = table.Column<int>(type: "INTEGER", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: true),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    FileSha256 = table.Column<string>(type: "TEXT", nullable: true),
                    Supplier = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SettingsJson = table.Column<string>(type: "TEXT", nullable: true),
                    SummaryJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AppliedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UndoneAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Keyed by the TEXT Id alone, so two import rows may share a Number or a file
                    // hash.
                    table.PrimaryKey("PK_catalog_imports", x => x.Id);
                });

            // Holds clients with a Version INTEGER and an Archived flag, like the products table.
            // The name is required, and all contact fields are nullable.
            migrationBuilder.CreateTable(
                name: "clients",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    ContactPerson = table.Column<string>(type: "TEXT", nullable: true),
                    TaxId = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Archived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Clients are the principal side of the investments foreign key, so they must
                    // exist before investments are created.
                    table.PrimaryKey("PK_clients", x => x.Id);
                });

            // Holds one decision per PairKey, since the primary key rejects a second row for the
            // same pair. VersionA and VersionB sit next to the decision as required integers.
            migrationBuilder.CreateTable(
                name: "duplicate_decisions",
                columns: table => new
                {
                    PairKey = table.Column<string>(type: "TEXT", nullable: false),
                    Decision = table.Column<string>(type: "TEXT", nullable: false),
                    VersionA = table.Column<int>(type: "INTEGER", nullable: false),
                    VersionB = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_duplicate_decisions", x => x.PairKey);
                });

            // Holds at most one SettingsJson per SupplierKey. Supplier is a separate nullable
            // column.
            migrationBuilder.CreateTable(
                name: "import_mappings",
                columns: table => new
                {
                    SupplierKey = table.Column<string>(type: "TEXT", nullable: false),
                    Supplier = table.Column<string>(type: "TEXT", nullable: true),
                    SettingsJson = table.Column<string>(type: "TEXT", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_import_mappings", x => x.SupplierKey);
                });

            // A single-column table whose primary key makes inserting an already recorded number
            // fail, so each number can be recorded only once.
            migrationBuilder.CreateTable(
                name: "issued_offer_numbers",
                columns: table => new
                {
                    Number = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_issued_offer_numbers", x => x.Number);
                });

            // The composite key on Prefix and Year gives each prefix a separate Last counter per
            // year. For example, one prefix used in two years yields two rows.
            migrationBuilder.CreateTable(
                name: "number_sequences",
                columns: table => new
                {
                    Prefix = table.Column<string>(type: "TEXT", nullable: false),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    Last = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_number_sequences", x => new { x.Prefix, x.Year });
                });

            // Only the key columns exist, so a row marks that an (OfferId, Revision) pair is
            // present, and each pair can be present at most once.
            migrationBuilder.CreateTable(
                name: "offer_cost_snapshots",
                columns: table => new
                {
                    OfferId = table.Column<string>(type: "TEXT", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_offer_cost_snapshots", x => new { x.OfferId, x.Revision });
                });

            // UnitCost is an INTEGER column. The unique index below allows one row per offer,
            // revision and line.
            migrationBuilder.CreateTable(
                name: "offer_costs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OfferId = table.Column<string>(type: "TEXT", nullable: true),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    LineId = table.Column<string>(type: "TEXT", nullable: true),
                    UnitCost = table.Column<long>(type: "INTEGER", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_offer_costs", x => x.Id);
                });

            // The table behind OfferIndex. NetTotal and GrossTotal are INTEGER columns, ValidUntil
            // is a DateOnly stored as TEXT, and Revision with ContentHash identify the stored
            // state a row was filled from.
            migrationBuilder.CreateTable(
                name: "offer_index",
                columns: table => new
                {
                    OfferId = table.Column<string>(type: "TEXT", nullable: false),
                    Number = table.Column<string>(type: "TEXT", nullable: true),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    OfferType = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    Archived = table.Column<bool>(type: "INTEGER", nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: true),
                    ClientId = table.Column<string>(type: "TEXT", nullable: true),
                    InvestmentName = table.Column<string>(type: "TEXT", nullable: true),
                    InvestmentAddress = table.Column<string>(type: "TEXT", nullable: true),
                    Currency = table.Column<string>(type: "TEXT", nullable: true),
                    NetTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    GrossTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    ValidUntil = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    ContentHash = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // One row per OfferId, which is why OfferIndex.UpsertAsync looks an entry up
                    // before adding it.
                    table.PrimaryKey("PK_offer_index", x => x.OfferId);
                });

            // Pattern and Reset are required and Symbol is optional. The id is an autoincrement
            // INTEGER.
            migrationBuilder.CreateTable(
                name: "offer_numbering_settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Pattern = table.Column<string>(type: "TEXT", nullable: false),
                    Reset = table.Column<string>(type: "TEXT", nullable: false),
                    Symbol = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_offer_numbering_settings", x => x.Id);
                });

            // Holds one row per pairing, keyed by a Guid stored as TEXT. InitiatedByMe,
            // ConfirmedByMe and ConfirmedByPeer are separate INTEGER booleans. The peer key PEMs,
            // fingerprint, SAS code and scope JSON are nullable.
            migrationBuilder.CreateTable(
                name: "paired_peers",
                columns: table => new
                {
                    PairingId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PeerActivationId = table.Column<string>(type: "TEXT", nullable: true),
                    PeerInstallationId = table.Column<string>(type: "TEXT", nullable: true),
                    PeerDeviceName = table.Column<string>(type: "TEXT", nullable: true),
                    PeerPlatform = table.Column<string>(type: "TEXT", nullable: false),
                    Relationship = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    InitiatedByMe = table.Column<bool>(type: "INTEGER", nullable: false),
                    ConfirmedByMe = table.Column<bool>(type: "INTEGER", nullable: false),
                    ConfirmedByPeer = table.Column<bool>(type: "INTEGER", nullable: false),
                    PeerSigningPublicKeyPem = table.Column<string>(type: "TEXT", nullable: true),
                    PeerKeyAgreementPublicKeyPem = table.Column<string>(type: "TEXT", nullable: true),
                    PeerFingerprint = table.Column<string>(type: "TEXT", nullable: true),
                    SasCode = table.Column<string>(type: "TEXT", nullable: true),
                    MyOutboundScopeJson = table.Column<string>(type: "TEXT", nullable: true),
                    PeerOutboundScopeJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ConfirmedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastKnownLanEndpoint = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_paired_peers", x => x.PairingId);
                });

            // Every column is NOT NULL and OfferId is the key, so at most one pending restore
            // exists per offer, with its expected revision and hash.
            migrationBuilder.CreateTable(
                name: "pending_offer_restores",
                columns: table => new
                {
                    OfferId = table.Column<string>(type: "TEXT", nullable: false),
                    ExpectedRevision = table.Column<int>(type: "INTEGER", nullable: false),
                    ExpectedHash = table.Column<string>(type: "TEXT", nullable: false),
                    OperationId = table.Column<string>(type: "TEXT", nullable: false),
                    Document = table.Column<string>(type: "TEXT", nullable: false),
                    CostsJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pending_offer_restores", x => x.OfferId);
                });

            // Code is the key, so a code points to at most one product. ProductId and MergeId are
            // nullable and have no foreign key.
            migrationBuilder.CreateTable(
                name: "product_code_aliases",
                columns: table => new
                {
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    ProductId = table.Column<string>(type: "TEXT", nullable: true),
                    MergeId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_code_aliases", x => x.Code);
                });

            // AliasId is the key, so an old id maps to a single ProductId. With no foreign key, an
            // alias may name a product that no longer exists, and CatalogRepository.FindAsync then
            // returns null.
            migrationBuilder.CreateTable(
                name: "product_id_aliases",
                columns: table => new
                {
                    AliasId = table.Column<string>(type: "TEXT", nullable: false),
                    ProductId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_id_aliases", x => x.AliasId);
                });

            // A merge row stores TargetBeforeJson, SourceJson and RetargetedAliasesJson as
            // nullable text, along with the required TargetVersionAfter. UndoneAt is nullable, and
            // TargetId is indexed below.
            migrationBuilder.CreateTable(
                name: "product_merges",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    TargetId = table.Column<string>(type: "TEXT", nullable: true),
                    SourceId = table.Column<string>(type: "TEXT", nullable: true),
                    SourceName = table.Column<string>(type: "TEXT", nullable: true),
                    TargetBeforeJson = table.Column<string>(type: "TEXT", nullable: true),
                    SourceJson = table.Column<string>(type: "TEXT", nullable: true),
                    RetargetedAliasesJson = table.Column<string>(type: "TEXT", nullable: true),
                    TargetVersionAfter = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UndoneAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_merges", x => x.Id);
                });

            // Prices are nullable INTEGER columns and Currency is required. Version backs the
            // expectedVersion check in CatalogRepository.UpdateAsync. The package_*, ai_* and
            // internal_notes columns use snake_case names and are all nullable, so a product
            // without them stores nulls.
            migrationBuilder.CreateTable(
                name: "products",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    ItemKind = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Sku = table.Column<string>(type: "TEXT", nullable: true),
                    Ean = table.Column<string>(type: "TEXT", nullable: true),
                    Manufacturer = table.Column<string>(type: "TEXT", nullable: true),
                    SupplierCode = table.Column<string>(type: "TEXT", nullable: true),
                    Category = table.Column<string>(type: "TEXT", nullable: true),
                    Variant = table.Column<string>(type: "TEXT", nullable: true),
                    Unit = table.Column<string>(type: "TEXT", nullable: false),
                    ClientDescription = table.Column<string>(type: "TEXT", nullable: true),
                    Tags = table.Column<string>(type: "TEXT", nullable: true),
                    PriceType = table.Column<string>(type: "TEXT", nullable: false),
                    SalePriceNet = table.Column<long>(type: "INTEGER", nullable: true),
                    PurchasePriceNet = table.Column<long>(type: "INTEGER", nullable: true),
                    Currency = table.Column<string>(type: "TEXT", nullable: false),
                    TaxCode = table.Column<string>(type: "TEXT", nullable: true),
                    PriceDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    PriceSource = table.Column<string>(type: "TEXT", nullable: true),
                    package_content = table.Column<long>(type: "INTEGER", nullable: true),
                    package_unit = table.Column<string>(type: "TEXT", nullable: true),
                    package_content_unit = table.Column<string>(type: "TEXT", nullable: true),
                    package_round_up = table.Column<bool>(type: "INTEGER", nullable: true),
                    ai_when_to_propose = table.Column<string>(type: "TEXT", nullable: true),
                    ai_when_not_to_propose = table.Column<string>(type: "TEXT", nullable: true),
                    ai_required_customer_data = table.Column<string>(type: "TEXT", nullable: true),
                    ai_excludes = table.Column<string>(type: "TEXT", nullable: true),
                    ai_required_with = table.Column<string>(type: "TEXT", nullable: true),
                    internal_notes = table.Column<string>(type: "TEXT", nullable: true),
                    Archived = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArchivedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Version = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by the TEXT Id, which CatalogRepository.AddAsync fills in when the
                    // caller leaves it empty.
                    table.PrimaryKey("PK_products", x => x.Id);
                });

            // Id is TEXT. PairingId is required but has no foreign key to paired_peers. UndoneAt
            // is nullable, and both AppliedAt and EnvelopeId are indexed below.
            migrationBuilder.CreateTable(
                name: "sync_applies",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    PairingId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EnvelopeId = table.Column<string>(type: "TEXT", nullable: true),
                    SenderDeviceName = table.Column<string>(type: "TEXT", nullable: true),
                    SummaryJson = table.Column<string>(type: "TEXT", nullable: true),
                    AutoApplied = table.Column<bool>(type: "INTEGER", nullable: false),
                    AppliedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UndoneAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sync_applies", x => x.Id);
                });

            // Like catalog_import_changes, this holds one autoincrement row per change, with
            // BeforeFileMarkdown kept alongside BeforeJson. EntityType and EntityId are indexed
            // together below.
            migrationBuilder.CreateTable(
                name: "sync_apply_changes",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ApplyId = table.Column<string>(type: "TEXT", nullable: true),
                    EntityType = table.Column<string>(type: "TEXT", nullable: true),
                    EntityId = table.Column<string>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    VersionAfter = table.Column<int>(type: "INTEGER", nullable: false),
                    BeforeJson = table.Column<string>(type: "TEXT", nullable: true),
                    BeforeFileMarkdown = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sync_apply_changes", x => x.Id);
                });

            // Keyed by EnvelopeId, so the same envelope cannot be stored twice. SenderPlatform and
            // Status are required, while the path, apply id and dates after receipt are nullable.
            migrationBuilder.CreateTable(
                name: "sync_inbox",
                columns: table => new
                {
                    EnvelopeId = table.Column<string>(type: "TEXT", nullable: false),
                    PairingId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SenderInstallationId = table.Column<string>(type: "TEXT", nullable: true),
                    SenderDeviceName = table.Column<string>(type: "TEXT", nullable: true),
                    SenderPlatform = table.Column<string>(type: "TEXT", nullable: false),
                    Transport = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    SummaryJson = table.Column<string>(type: "TEXT", nullable: true),
                    EnvelopePath = table.Column<string>(type: "TEXT", nullable: true),
                    ReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AppliedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ApplyId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sync_inbox", x => x.EnvelopeId);
                });

            // Keyed by EnvelopeId for outgoing envelopes. DeliveredAt and DeliveryTransport are
            // nullable, and Status and CreatedAt are indexed together below.
            migrationBuilder.CreateTable(
                name: "sync_outbox",
                columns: table => new
                {
                    EnvelopeId = table.Column<string>(type: "TEXT", nullable: false),
                    PairingId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RecipientInstallationId = table.Column<string>(type: "TEXT", nullable: true),
                    RecipientDeviceName = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    EnvelopePath = table.Column<string>(type: "TEXT", nullable: true),
                    SummaryJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeliveredAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DeliveryTransport = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sync_outbox", x => x.EnvelopeId);
                });

            // Created after clients because its required ClientId references clients.Id.
            migrationBuilder.CreateTable(
                name: "investments",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    ClientId = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_investments", x => x.Id);
                    // The Cascade rule means deleting a client row deletes that client's
                    // investments in the same statement.
                    table.ForeignKey(
                        name: "FK_investments_clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Order holds the list position set by CatalogRepository.Renumber. The autoincrement
            // Id changes on every product update, because UpdateAsync replaces all of the
            // product's parameter rows.
            migrationBuilder.CreateTable(
                name: "product_parameters",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProductId = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    Unit = table.Column<string>(type: "TEXT", nullable: true),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_parameters", x => x.Id);
                    // The Cascade rule means deleting a product row deletes its parameters. The
                    // product_search row is not linked by any key and is not touched by this rule.
                    table.ForeignKey(
                        name: "FK_product_parameters_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lets the changes of one import be found without a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_catalog_import_changes_ImportId",
                table: "catalog_import_changes",
                column: "ImportId");

            // Lets the changes that touched one product be found across imports.
            migrationBuilder.CreateIndex(
                name: "IX_catalog_import_changes_ProductId",
                table: "catalog_import_changes",
                column: "ProductId");

            // FileSha256 is indexed but not unique, so the same file can appear in more than one
            // import row.
            migrationBuilder.CreateIndex(
                name: "IX_catalog_imports_FileSha256",
                table: "catalog_imports",
                column: "FileSha256");

            // Number is indexed without a uniqueness rule.
            migrationBuilder.CreateIndex(
                name: "IX_catalog_imports_Number",
                table: "catalog_imports",
                column: "Number");

            // Archived comes first and Name second, which suits listing non-archived clients by
            // name.
            migrationBuilder.CreateIndex(
                name: "IX_clients_Archived_Name",
                table: "clients",
                columns: new[] { "Archived", "Name" });

            // Indexes the foreign key column, so cascades and per-client lookups do not scan the
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_investments_ClientId",
                table: "investments",
                column: "ClientId");

            // SQLite treats NULLs as distinct in a unique index, so rows with a null OfferId or
            // LineId are not held to this one-row rule.
            migrationBuilder.CreateIndex(
                name: "IX_offer_costs_OfferId_Revision_LineId",
                table: "offer_costs",
                columns: new[] { "OfferId", "Revision", "LineId" },
                unique: true);

            // Leads with Archived, which OfferIndex.QueryAsync filters on unless archived offers
            // are included. That method sorts by UpdatedAt in memory after loading.
            migrationBuilder.CreateIndex(
                name: "IX_offer_index_Archived_UpdatedAt",
                table: "offer_index",
                columns: new[] { "Archived", "UpdatedAt" });

            // Serves the ClientId filter in OfferIndex.QueryAsync.
            migrationBuilder.CreateIndex(
                name: "IX_offer_index_ClientId",
                table: "offer_index",
                column: "ClientId");

            // Number is indexed but not unique here, so the index allows the same number on two
            // rows.
            migrationBuilder.CreateIndex(
                name: "IX_offer_index_Number",
                table: "offer_index",
                column: "Number");

            // Non-unique, so one peer installation can appear in more than one pairing row.
            migrationBuilder.CreateIndex(
                name: "IX_paired_peers_PeerInstallationId",
                table: "paired_peers",
                column: "PeerInstallationId");

            // Finds the codes that point to a product. Lookup by code uses the primary key
            // instead.
            migrationBuilder.CreateIndex(
                name: "IX_product_code_aliases_ProductId",
                table: "product_code_aliases",
                column: "ProductId");

            // FindAsync searches by AliasId, the key. This index serves the reverse direction,
            // from a product to the old ids aimed at it.
            migrationBuilder.CreateIndex(
                name: "IX_product_id_aliases_ProductId",
                table: "product_id_aliases",
                column: "ProductId");

            // Finds the merges that kept a given product as their target.
            migrationBuilder.CreateIndex(
                name: "IX_product_merges_TargetId",
                table: "product_merges",
                column: "TargetId");

            // Serves the Include of Parameters in every CatalogRepository read and the cascade
            // from products.
            migrationBuilder.CreateIndex(
                name: "IX_product_parameters_ProductId",
                table: "product_parameters",
                column: "ProductId");

            // Archived comes first, matching the Archived = 0 subquery in SearchFtsAsync and the
            // default filter in CatalogRepository.QueryAsync.
            migrationBuilder.CreateIndex(
                name: "IX_products_Archived_Name",
                table: "products",
                columns: new[] { "Archived", "Name" });

            // Ean is indexed but not unique, so two products may share an EAN.
            migrationBuilder.CreateIndex(
                name: "IX_products_Ean",
                table: "products",
                column: "Ean");

            // Sku is indexed without a uniqueness rule, so duplicate SKUs are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_products_Sku",
                table: "products",
                column: "Sku");

            // Lets sync applies be read by time.
            migrationBuilder.CreateIndex(
                name: "IX_sync_applies_AppliedAt",
                table: "sync_applies",
                column: "AppliedAt");

            // Non-unique, so more than one apply may reference the same envelope.
            migrationBuilder.CreateIndex(
                name: "IX_sync_applies_EnvelopeId",
                table: "sync_applies",
                column: "EnvelopeId");

            // Finds all changes recorded by one apply.
            migrationBuilder.CreateIndex(
                name: "IX_sync_apply_changes_ApplyId",
                table: "sync_apply_changes",
                column: "ApplyId");

            // Finds one entity's change history across applies, by type then id.
            migrationBuilder.CreateIndex(
                name: "IX_sync_apply_changes_EntityType_EntityId",
                table: "sync_apply_changes",
                columns: new[] { "EntityType", "EntityId" });

            // Finds the inbox envelopes belonging to one pairing.
            migrationBuilder.CreateIndex(
                name: "IX_sync_inbox_PairingId",
                table: "sync_inbox",
                column: "PairingId");

            // Status comes first, then ReceivedAt, which suits reading envelopes of one status in
            // arrival order.
            migrationBuilder.CreateIndex(
                name: "IX_sync_inbox_Status_ReceivedAt",
                table: "sync_inbox",
                columns: new[] { "Status", "ReceivedAt" });

            // Finds the outbox envelopes belonging to one pairing.
            migrationBuilder.CreateIndex(
                name: "IX_sync_outbox_PairingId",
                table: "sync_outbox",
                column: "PairingId");

            // Status comes first, then CreatedAt, which suits reading envelopes of one status in
            // creation order.
            migrationBuilder.CreateIndex(
                name: "IX_sync_outbox_Status_CreatedAt",
                table: "sync_outbox",
                columns: new[] { "Status", "CreatedAt" });

            // Catalogue search (CatalogRepository, CatalogImportService): FTS5 over the normalised product text,
            // outside the EF model; CatalogRepository.UpsertSearchRowAsync / DeleteSearchRowAsync keep it in step.
            migrationBuilder.Sql(
                "CREATE VIRTUAL TABLE product_search USING fts5(product_id UNINDEXED, name, codes, category, description, extra);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped with raw SQL because the FTS table is not part of the EF model. IF EXISTS
            // lets Down run even when the table is already gone.
            migrationBuilder.Sql("DROP TABLE IF EXISTS product_search;");

            migrationBuilder.DropTable(
                name: "catalog_import_changes");

            migrationBuilder.DropTable(
                name: "catalog_imports");

            migrationBuilder.DropTable(
                name: "duplicate_decisions");

            migrationBuilder.DropTable(
                name: "import_mappings");

            // investments goes before clients, since its foreign key references clients.
            migrationBuilder.DropTable(
                name: "investments");

            migrationBuilder.DropTable(
                name: "issued_offer_numbers");

            migrationBuilder.DropTable(
                name: "number_sequences");

            migrationBuilder.DropTable(
                name: "offer_cost_snapshots");

            migrationBuilder.DropTable(
                name: "offer_costs");

            migrationBuilder.DropTable(
                name: "offer_index");

            migrationBuilder.DropTable(
                name: "offer_numbering_settings");

            migrationBuilder.DropTable(
                name: "paired_peers");

            migrationBuilder.DropTable(
                name: "pending_offer_restores");

            migrationBuilder.DropTable(
                name: "product_code_aliases");

            migrationBuilder.DropTable(
                name: "product_id_aliases");

            migrationBuilder.DropTable(
                name: "product_merges");

            // product_parameters goes before products for the same foreign-key reason.
            migrationBuilder.DropTable(
                name: "product_parameters");

            migrationBuilder.DropTable(
                name: "sync_applies");

            migrationBuilder.DropTable(
                name: "sync_apply_changes");

            migrationBuilder.DropTable(
                name: "sync_inbox");

            migrationBuilder.DropTable(
                name: "sync_outbox");

            // clients and products are dropped last, once nothing references them.
            migrationBuilder.DropTable(
                name: "clients");

            migrationBuilder.DropTable(
                name: "products");
        }
    }
}
