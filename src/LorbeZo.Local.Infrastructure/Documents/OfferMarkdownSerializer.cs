/*
 * Converts an offer document to and from Markdown text: YAML front matter between two fence lines,
 * followed by body blocks that each start with a marker comment line. Parse normalises line
 * endings, splits off the YAML, deserialises it into the private FrontMatter DTO tree, checks the
 * schema version, and then maps it to OfferMetadata while ParseBlocks splits the body. Serialize
 * runs the other way, through FrontMatter.From, the YAML writer and one marker plus trimmed
 * content per block. The DTOs store dates, timestamps, decimals and enums as strings. Empty or
 * default optional values become null so the writer leaves them out, and reading restores the
 * defaults. Both directions share the helpers Required, Text, ParseEnum and the date formats, and
 * every validation failure is an OfferFormatException.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Core.Sources;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using BillingBasisKind = LorbeZo.Local.Core.Pricing.BillingBasis;
using CatalogPriceType = LorbeZo.Local.Core.Catalog.PriceType;
using OfferTypeKind = LorbeZo.Local.Core.Offers.OfferType;

namespace LorbeZo.Local.Infrastructure.Documents;

/// <summary>
/// Serializuje dokument oferty do Markdown:
/// YAML front matter wyznaczony linią <c>---</c>, a pod nim bloki treści z
/// identyfikatorami (<c>&lt;!-- block:ID --&gt;</c>).
/// </summary>
public static partial class OfferMarkdownSerializer
{
    /// <summary>
    /// The opening fence and the closing fence must each be exactly this text on a line of its own.
    /// </summary>
    private const string FrontMatterFence = "---";
    /// <summary>
    /// The literal T and Z mean timestamps are always written as UTC to the second; fractional
    /// seconds are never written, so a value with milliseconds comes back without them.
    /// </summary>
    private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
    /// <summary>
    /// Parse strips this only at the start of the text.
    /// </summary>
    private const char ByteOrderMark = '\uFEFF';

    /// <summary>Znacznik bloku wyznacza <c>&lt;!-- block:ID --&gt;</c>, opcjonalnie <c> type:KIND</c> i flagi.</summary>
    [GeneratedRegex(@"^<!-- block:(?<id>[a-z0-9][a-z0-9-]*)(?: type:(?<type>[a-z0-9-]+))?(?<flags>(?: (?:hidden|page-break))*) -->$")]
    private static partial Regex BlockMarker();

    /// <summary>
    /// Source material ids are a 2–8 letter lowercase prefix, an underscore, and 8–64 lowercase
    /// letters or digits; only SourceDto.ToMaterial checks this.
    /// </summary>
    [GeneratedRegex("^[a-z]{2,8}_[a-z0-9]{8,64}$")]
    private static partial Regex SourceId();

    /// <summary>
    /// The underscored convention turns SchemaVersion into schema_version. OmitNull is what drops
    /// every DTO property the mapping sets to null, and disabled aliases make repeated objects
    /// appear in full rather than as anchors.
    /// </summary>
    private static readonly ISerializer YamlWriter = new SerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .WithQuotingNecessaryStrings(false)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .DisableAliases()
        .Build();

    /// <summary>
    /// Uses the same naming convention as the writer, so keys written by Serialize map back to the
    /// same DTO properties.
    /// </summary>
    private static readonly IDeserializer YamlReader = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .Build();

    /// <summary>Parsuje plik oferty. Nowszy numer wersji schematu zatrzymuje odczyt.</summary>
    public static OfferDocument Parse(string text)
    {
        // After this step the index arithmetic below only has to deal with \n; TrimStart removes
        // every leading BOM, not only one.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal).TrimStart(ByteOrderMark);
        // Nothing may come before the opening fence, so leading blank lines or spaces are
        // rejected.
        if (!normalized.StartsWith(FrontMatterFence + "\n", StringComparison.Ordinal))
            throw new OfferFormatException("Plik oferty nie zaczyna się od metadanych YAML (---).");

        // The search starts at index 3, the opening fence's own newline, so an empty front matter
        // "---\n---\n" is found with closingFence = 3. A closing fence with no newline after it,
        // at the very end of the file, is not found.
        var closingFence = normalized.IndexOf(
            "\n" + FrontMatterFence + "\n", FrontMatterFence.Length, StringComparison.Ordinal);
        if (closingFence < 0)
            throw new OfferFormatException("Brak zamknięcia metadanych YAML (---).");

        // The YAML keeps the newline of its last line. For "---\na: 1\n---\nX", closingFence is 8,
        // yaml is normalized[4..9] = "a: 1\n" and body starts at 8 + 3 + 2 = 13, i.e. "X".
        var yaml = normalized[(FrontMatterFence.Length + 1)..(closingFence + 1)];
        var body = normalized[(closingFence + FrontMatterFence.Length + 2)..];

        // front is declared outside the try so it can be used after the catch.
        FrontMatter front;
        try
        {
            // Empty YAML deserialises to null, which is reported as empty metadata. That exception
            // is not a YamlException, so the catch below lets it through unchanged.
            front = YamlReader.Deserialize<FrontMatter>(yaml)
                ?? throw new OfferFormatException("Puste metadane oferty.");
        }
        catch (YamlException exception)
        {
            // Only the YAML message is kept; the original exception is not attached.
            throw new OfferFormatException("Niepoprawne metadane YAML: " + exception.Message);
        }

        // Older or missing versions are accepted, and an absent schema_version reads as 0.
        if (front.SchemaVersion > SchemaVersions.Current)
            throw new OfferFormatException(
                $"Oferta zapisana w nowszej wersji formatu ({front.SchemaVersion}). Zaktualizuj aplikację.");

        // The metadata argument is evaluated first, so a front-matter error is reported before any
        // block error.
        return new OfferDocument(front.ToMetadata(), ParseBlocks(body));
    }

    /// <summary>
    /// Zwraca tekst ze znakiem końca wiersza <c>\n</c>; przy tym samym
    /// dokumencie wynik jest zawsze ten sam.
    /// </summary>
    public static string Serialize(OfferDocument document)
    {
        // Output layout: fence, YAML, fence, then for each block a blank line, the marker line,
        // and the content preceded by a blank line when it is non-empty.
        var builder = new StringBuilder();
        builder.Append(FrontMatterFence).Append('\n');
        // The closing fence lands on its own line only if the YAML text ends with a newline, which
        // Parse requires.
        builder.Append(YamlWriter.Serialize(FrontMatter.From(document.Metadata))
            .Replace("\r\n", "\n", StringComparison.Ordinal));
        builder.Append(FrontMatterFence).Append('\n');

        // Duplicate ids are rejected here, as ParseBlocks would reject them on reading.
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var block in document.Blocks)
        {
            // The id and type are checked by building the marker and matching it against the regex
            // Parse uses, so every written marker is recognised when read back. For example, id
            // "Intro" fails because uppercase is not allowed.
            if (!BlockMarker().IsMatch(Marker(block)))
                throw new OfferFormatException("Niepoprawny identyfikator bloku: " + block.Id);
            if (!seenIds.Add(block.Id))
                throw new OfferFormatException("Powtórzony identyfikator bloku: " + block.Id);

            // A content line that is exactly a marker would split the block on the next read, so
            // it is refused. Trailing \r is ignored so CRLF content is caught too.
            var lines = block.Markdown.Split('\n');
            if (lines.Any(line => BlockMarker().IsMatch(line.TrimEnd('\r'))))
                throw new OfferFormatException("Treść bloku " + block.Id + " zawiera znacznik bloku.");

            builder.Append('\n').Append(Marker(block)).Append('\n');
            // Leading and trailing newlines are dropped, which mirrors the trim in Flush. An empty
            // block is written as its marker only.
            var content = block.Markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Trim('\n');
            if (content.Length > 0)
                builder.Append('\n').Append(content).Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Flags are written as type, hidden, page-break; the regex also accepts them in any order and
    /// repeated.
    /// </summary>
    private static string Marker(OfferBlock block)
    {
        var builder = new StringBuilder("<!-- block:").Append(block.Id);
        if (block.Type is not null) builder.Append(" type:").Append(block.Type);
        if (block.Hidden) builder.Append(" hidden");
        if (block.PageBreakBefore) builder.Append(" page-break");
        return builder.Append(" -->").ToString();
    }

    /// <summary>
    /// Walks the body line by line. A marker line closes the current block and opens the next, and
    /// the other lines accumulate as content. For "\n&lt;!-- block:intro --&gt;\n\nHello\n" the
    /// first Flush sees only "\n" with no id and passes, and the final Flush emits block intro with
    /// markdown "Hello".
    /// </summary>
    private static List<OfferBlock> ParseBlocks(string body)
    {
        var blocks = new List<OfferBlock>();
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        string? id = null;
        string? type = null;
        var hidden = false;
        var pageBreak = false;
        var content = new StringBuilder();

        // Closes whatever has accumulated since the previous marker, using the id, type and flags
        // captured from that marker.
        void Flush()
        {
            var markdown = content.ToString().Trim('\n');
            // Only whitespace may precede the first marker, such as the blank line Serialize
            // writes there.
            if (id is null)
            {
                if (markdown.Trim().Length > 0)
                    throw new OfferFormatException("Treść przed pierwszym znacznikiem bloku.");
            }
            else
            {
                if (!seenIds.Add(id)) throw new OfferFormatException("Powtórzony identyfikator bloku: " + id);
                blocks.Add(new OfferBlock(id, type, markdown) { Hidden = hidden, PageBreakBefore = pageBreak });
            }

            // Clearing here keeps the content of one block from leaking into the next.
            content.Clear();
        }

        // The regex is anchored, so a marker must fill the whole line exactly; an indented marker
        // or one with trailing spaces is kept as ordinary content.
        foreach (var rawLine in body.Split('\n'))
        {
            var match = BlockMarker().Match(rawLine);
            if (match.Success)
            {
                Flush();
                id = match.Groups["id"].Value;
                type = match.Groups["type"].Success ? match.Groups["type"].Value : null;
                var flags = match.Groups["flags"].Value;
                // The flags group keeps its leading spaces, hence the " hidden" and " page-break"
                // substrings.
                hidden = flags.Contains(" hidden", StringComparison.Ordinal);
                pageBreak = flags.Contains(" page-break", StringComparison.Ordinal);
            }
            else
            {
                content.Append(rawLine).Append('\n');
            }
        }

        // Emits the last block. An empty body yields an empty list.
        Flush();
        return blocks;
    }

    /// <summary>
    /// Whitespace-only values count as missing; valid values are returned untrimmed.
    /// </summary>
    private static string Required(string? value, string field) =>
        string.IsNullOrWhiteSpace(value) ? throw new OfferFormatException("Brak wymaganego pola: " + field) : value;

    /// <summary>
    /// Turns empty strings into null so the writer omits them; whitespace-only strings are kept.
    /// </summary>
    private static string? Text(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Writes the member name in lowercase, e.g. OfferStatus.Draft as "draft"; ParseEnum ignores
    /// case, so the name reads back.
    /// </summary>
    private static string EnumText<T>(T value) where T : struct, Enum => value.ToString().ToLowerInvariant();

    /// <summary>
    /// A missing value gives the fallback, but an empty string does not parse and throws. The
    /// IsDefined check also rejects numeric text that names no member.
    /// </summary>
    private static T ParseEnum<T>(string? text, T fallback, string field) where T : struct, Enum
    {
        if (text is null) return fallback;
        if (!Enum.TryParse<T>(text, ignoreCase: true, out var parsed) || !Enum.IsDefined(parsed))
            throw new OfferFormatException("Nieznana wartość pola " + field + ": " + text);
        return parsed;
    }

    /// <summary>
    /// SpecifyKind only relabels the value and does not convert it, so callers must pass UTC times.
    /// </summary>
    private static string FormatTimestamp(DateTime value) =>
        DateTime.SpecifyKind(value, DateTimeKind.Utc).ToString(TimestampFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing value yields default(DateTime) rather than an error.
    /// </summary>
    private static DateTime ParseTimestamp(string? text, string field)
    {
        if (text is null) return default;
        // Z is a literal in the format, so no offset is read. The styles make the result UTC, and
        // SpecifyKind restates that kind.
        if (!DateTime.TryParseExact(text, TimestampFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value))
            throw new OfferFormatException($"Pole {field} nie jest datą UTC: \"{text}\"");
        return DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    private static string? FormatDate(DateOnly? date) =>
        date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted; a missing value gives null.
    /// </summary>
    private static DateOnly? ParseDate(string? text, string field)
    {
        if (text is null) return null;
        if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
            throw new OfferFormatException($"Pole {field} nie jest datą RRRR-MM-DD: \"{text}\"");
        return value;
    }

    /// <summary>
    /// Mirrors the YAML mapping. The initialisers are the values used when a key is absent from the
    /// file: revision 1, currency PLN, template "standard" version 1.
    /// </summary>
    private sealed class FrontMatter
    {
        /// <summary>
        /// Stays 0 when schema_version is missing, which passes the version check in Parse.
        /// </summary>
        public int SchemaVersion { get; set; }
        public string Id { get; set; } = "";
        public int Revision { get; set; } = 1;
        public int? RestoredFromRevision { get; set; }
        public string Number { get; set; } = "";
        public string? Title { get; set; }
        public string? OfferType { get; set; }
        public string? Status { get; set; }
        /// <summary>
        /// Nullable so that false can be written as null and omitted.
        /// </summary>
        public bool? Archived { get; set; }
        public string Currency { get; set; } = "PLN";
        public string? ValidUntil { get; set; }
        public string? CreatedAt { get; set; }
        public string? UpdatedAt { get; set; }
        public string? SentAt { get; set; }
        public string? TemplateId { get; set; } = "standard";
        public int TemplateVersion { get; set; } = 1;
        public string? ClientId { get; set; }
        public string? InvestmentId { get; set; }
        public Party Customer { get; set; } = new();
        public InvestmentDto? Investment { get; set; }
        public Seller Seller { get; set; } = new();
        public string? PaymentTerms { get; set; }
        public AvailabilityDto? Availability { get; set; }
        public BriefDto? Brief { get; set; }
        /// <summary>Sam dokument referencyjny = oferta do wymiany — odczyt starego formatu v1.</summary>
        public ReferenceDto? Reference { get; set; }
        /// <summary>
        /// The current form of source materials. Reading also accepts the legacy Reference above,
        /// but never both at once with a non-empty list.
        /// </summary>
        public List<SourceDto>? References { get; set; }
        public string? LastOperationId { get; set; }
        public List<Item> Items { get; set; } = new();

        /// <summary>
        /// Always stamps the current schema version. An empty title, ids or payment terms, Archived
        /// false and an empty References list all become null and are left out of the YAML.
        /// </summary>
        public static FrontMatter From(OfferMetadata m) => new()
        {
            SchemaVersion = SchemaVersions.Current,
            Id = m.Id,
            Revision = m.Revision,
            RestoredFromRevision = m.RestoredFromRevision,
            Number = m.Number,
            Title = Text(m.Title),
            OfferType = EnumText(m.OfferType),
            Status = EnumText(m.Status),
            Archived = m.Archived ? true : null,
            Currency = m.Currency,
            ValidUntil = FormatDate(m.ValidUntil),
            CreatedAt = FormatTimestamp(m.CreatedAt),
            UpdatedAt = FormatTimestamp(m.UpdatedAt),
            SentAt = m.SentAt is { } sent ? FormatTimestamp(sent) : null,
            TemplateId = m.TemplateId,
            TemplateVersion = m.TemplateVersion,
            ClientId = Text(m.ClientId),
            InvestmentId = Text(m.InvestmentId),
            Customer = Party.From(m.Customer),
            Investment = m.Investment is { } investment
                ? new InvestmentDto { Name = investment.Name, Address = Text(investment.Address) }
                : null,
            Seller = Seller.From(m.Seller),
            PaymentTerms = Text(m.PaymentTerms),
            Availability = m.Availability is { } availability
                ? new AvailabilityDto { Confirmed = availability.Confirmed, ConfirmedOn = FormatDate(availability.ConfirmedOn) }
                : null,
            Brief = m.Brief is { } brief ? BriefDto.From(brief) : null,
            References = m.References.Count == 0 ? null : m.References.Select(SourceDto.From).ToList(),
            LastOperationId = Text(m.LastOperationId),
            Items = m.Items.Select(Item.From).ToList()
        };

        /// <summary>
        /// SchemaVersion is set to the current value whatever version the file carried.
        /// Initialisers run in order, so the first failing field, id before number, decides the
        /// error message.
        /// </summary>
        public OfferMetadata ToMetadata()
        {
            return new OfferMetadata
            {
                SchemaVersion = SchemaVersions.Current,
                Id = Required(Id, "id"),
                Revision = Revision,
                RestoredFromRevision = RestoredFromRevision,
                Number = Required(Number, "number"),
                Title = Title,
                OfferType = ParseEnum(OfferType, OfferTypeKind.Mixed, "offer_type"),
                Status = ParseEnum(Status, OfferStatus.Draft, "status"),
                Archived = Archived == true,
                Currency = Currency,
                ValidUntil = ParseDate(ValidUntil, "valid_until"),
                CreatedAt = ParseTimestamp(CreatedAt, "created_at"),
                UpdatedAt = ParseTimestamp(UpdatedAt, "updated_at"),
                SentAt = SentAt is null ? null : ParseTimestamp(SentAt, "sent_at"),
                TemplateId = TemplateId,
                TemplateVersion = TemplateVersion,
                ClientId = ClientId,
                InvestmentId = InvestmentId,
                Customer = Customer.ToSnapshot(),
                Investment = Investment is { } investment
                    ? new InvestmentSnapshot { Name = investment.Name, Address = investment.Address }
                    : null,
                Seller = Seller.ToSnapshot(),
                PaymentTerms = PaymentTerms,
                Availability = Availability is { } availability
                    ? new MaterialsAvailability
                    {
                        Confirmed = availability.Confirmed,
                        ConfirmedOn = ParseDate(availability.ConfirmedOn, "availability.confirmed_on")
                    }
                    : null,
                Brief = Brief?.ToBrief(),
                References = SourceMaterialsOf(),
                LastOperationId = LastOperationId,
                Items = Items.Select(i => i.ToItem()).ToList()
            };
        }

        /// <summary>
        /// Odczyt v1 (pojedynczy <c>reference</c> = oferta do wymiany) mapowany na <c>references[]</c>.
        /// Zapis tworzy już wyłącznie <c>references</c>.
        /// </summary>
        private IReadOnlyList<SourceMaterial> SourceMaterialsOf()
        {
            // A legacy v1 file stores a single reference; it is turned into a one-element list
            // stamped with the offer's created_at.
            if (Reference is not null)
            {
                // An empty references list alongside reference is tolerated; a non-empty one is
                // refused.
                if (References is { Count: > 0 })
                    throw new OfferFormatException(
                        "Metadane zawierają jednocześnie dokument referencyjny (reference) i materiały (references).");
                return [SourceMaterials.FromLegacy(new ReferenceDocument
                {
                    FileName = Required(Reference.FileName, "reference.file_name"),
                    Sha256 = Required(Reference.Sha256, "reference.sha256"),
                    SizeBytes = Reference.SizeBytes,
                    Intents = Reference.Intents.Select(i => ParseEnum(i, ReferenceIntent.Content, "reference.intents")).ToList()
                }, ParseTimestamp(CreatedAt, "created_at"))];
            }

            // Both an absent key and an empty list give an empty result.
            if (References is null || References.Count == 0)
                return Array.Empty<SourceMaterial>();

            // Each material is validated first, and then ids are checked for duplicates with
            // ordinal comparison.
            var materials = References.Select(dto => dto.ToMaterial()).ToList();
            var duplicateId = materials.GroupBy(m => m.Id, StringComparer.Ordinal)
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicateId is not null)
                throw new OfferFormatException("Powtórzony identyfikator materiału: " + duplicateId.Key);
            return materials;
        }
    }

    /// <summary>
    /// YAML shape of one source material in references; Excluded and Intents are nullable so that
    /// false and empty values are omitted.
    /// </summary>
    private sealed class SourceDto
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Name { get; set; } = "";
        public string? AddedAt { get; set; }
        public bool? Excluded { get; set; }
        public List<string>? Intents { get; set; }
        public List<SourceVersionDto> Versions { get; set; } = new();

        public static SourceDto From(SourceMaterial m) => new()
        {
            Id = m.Id,
            Kind = EnumText(m.Kind),
            Name = m.Name,
            AddedAt = FormatTimestamp(m.AddedAt),
            Excluded = m.Excluded ? true : null,
            Intents = m.Intents.Count == 0 ? null : m.Intents.Select(EnumText).ToList(),
            Versions = m.Versions.Select(SourceVersionDto.From).ToList()
        };

        /// <summary>
        /// Versions are parsed before the numbering check, so a bad version file is reported first.
        /// Numbers must be 1..n in list order: [1,2,3] passes, [1,3] fails at index 1 because 3 ≠
        /// 2, and an empty list fails.
        /// </summary>
        public SourceMaterial ToMaterial()
        {
            var id = Required(Id, "references.id");
            if (!SourceId().IsMatch(id)) throw new OfferFormatException("Niepoprawny identyfikator materiału: " + id);
            var versions = Versions.Select(v => v.ToVersion()).ToList();
            if (versions.Count == 0 || versions.Select((v, i) => v.Number == i + 1).Any(ok => !ok))
                throw new OfferFormatException("Materiał " + id + " musi mieć kolejno numerowane wersje.");
            return new SourceMaterial
            {
                Id = id,
                Kind = ParseEnum(Kind, SourceKind.File, "references.kind"),
                Name = Required(Name, "references.name"),
                AddedAt = ParseTimestamp(AddedAt, "references.added_at"),
                Excluded = Excluded == true,
                Intents = (Intents ?? new()).Select(i => ParseEnum(i, ReferenceIntent.Content, "references.intents")).ToList(),
                Versions = versions
            };
        }
    }

    /// <summary>
    /// YAML shape of one stored version of a material; Url, FinalUrl and Title are omitted when
    /// empty.
    /// </summary>
    private sealed class SourceVersionDto
    {
        public int Number { get; set; }
        public string File { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long SizeBytes { get; set; }
        public string? AddedAt { get; set; }
        public string? Url { get; set; }
        public string? FinalUrl { get; set; }
        public string? Title { get; set; }

        public static SourceVersionDto From(SourceVersion v) => new()
        {
            Number = v.Number,
            File = v.File,
            Sha256 = v.Sha256,
            SizeBytes = v.SizeBytes,
            AddedAt = FormatTimestamp(v.AddedAt),
            Url = Text(v.Url),
            FinalUrl = Text(v.FinalUrl),
            Title = Text(v.Title)
        };

        /// <summary>
        /// The version number itself is not checked here; SourceDto.ToMaterial checks the sequence.
        /// </summary>
        public SourceVersion ToVersion()
        {
            var file = Required(File, "references.versions.file");
            // A file path is rejected unless SourceMaterials.IsSafeRelativePath accepts it.
            if (!SourceMaterials.IsSafeRelativePath(file)) throw new OfferFormatException("Niepoprawna ścieżka pliku materiału: " + file);
            return new SourceVersion
            {
                Number = Number,
                File = file,
                Sha256 = Required(Sha256, "references.versions.sha256"),
                SizeBytes = SizeBytes,
                AddedAt = ParseTimestamp(AddedAt, "references.versions.added_at"),
                Url = Url,
                FinalUrl = FinalUrl,
                Title = Title
            };
        }
    }

    /// <summary>
    /// YAML shape of the customer.
    /// </summary>
    private sealed class Party
    {
        /// <summary>Nazwa rozliczeniowa odbiorcy.</summary>
        public string Name { get; set; } = "";
        public string? ContactPerson { get; set; }
        public string? TaxId { get; set; }
        public string? Address { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }

        /// <summary>
        /// Empty optional fields become null and are omitted, so after a round trip they come back
        /// as null rather than empty.
        /// </summary>
        public static Party From(PartySnapshot p) => new()
        {
            Name = p.Name,
            ContactPerson = Text(p.ContactPerson),
            TaxId = Text(p.TaxId),
            Address = Text(p.Address),
            Email = Text(p.Email),
            Phone = Text(p.Phone)
        };

        /// <summary>
        /// Copies the fields as read; only the name is non-nullable, and it falls back to an empty
        /// string.
        /// </summary>
        public PartySnapshot ToSnapshot() => new()
        {
            Name = Name,
            ContactPerson = ContactPerson,
            TaxId = TaxId,
            Address = Address,
            Email = Email,
            Phone = Phone
        };
    }

    /// <summary>
    /// ConfirmedOn holds the date as yyyy-MM-dd text.
    /// </summary>
    private sealed class AvailabilityDto
    {
        public bool Confirmed { get; set; }
        public string? ConfirmedOn { get; set; }
    }

    /// <summary>
    /// Free-text brief fields, all optional, written only when non-empty.
    /// </summary>
    private sealed class BriefDto
    {
        public string? Needs { get; set; }
        public string? Deadline { get; set; }
        public string? Constraints { get; set; }
        public string? Budget { get; set; }
        public string? Agreements { get; set; }

        public static BriefDto From(OfferBrief b) => new()
        {
            Needs = Text(b.Needs),
            Deadline = Text(b.Deadline),
            Constraints = Text(b.Constraints),
            Budget = Text(b.Budget),
            Agreements = Text(b.Agreements)
        };

        public OfferBrief ToBrief() => new()
        {
            Needs = Needs,
            Deadline = Deadline,
            Constraints = Constraints,
            Budget = Budget,
            Agreements = Agreements
        };
    }

    /// <summary>
    /// Legacy v1 reference shape. It is only read, because FrontMatter.From never sets Reference.
    /// </summary>
    private sealed class ReferenceDto
    {
        public string FileName { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long SizeBytes { get; set; }
        public List<string> Intents { get; set; } = new();
    }

    /// <summary>
    /// Neither field is checked on reading, so an empty name is accepted.
    /// </summary>
    private sealed class InvestmentDto
    {
        public string Name { get; set; } = "";
        public string? Address { get; set; }
    }

    /// <summary>
    /// YAML shape of the seller; empty optional fields are omitted in the same way as in Party.
    /// </summary>
    private sealed class Seller
    {
        public string CompanyName { get; set; } = "";
        public string? CompanyAddress { get; set; }
        public string? CompanyTaxId { get; set; }
        public string? PersonName { get; set; }
        public string? PersonRole { get; set; }
        public string? Email { get; set; }
        public string? Phone { get; set; }

        public static Seller From(SellerSnapshot s) => new()
        {
            CompanyName = s.CompanyName,
            CompanyAddress = Text(s.CompanyAddress),
            CompanyTaxId = Text(s.CompanyTaxId),
            PersonName = Text(s.PersonName),
            PersonRole = Text(s.PersonRole),
            Email = Text(s.Email),
            Phone = Text(s.Phone)
        };

        public SellerSnapshot ToSnapshot() => new()
        {
            CompanyName = CompanyName,
            CompanyAddress = CompanyAddress,
            CompanyTaxId = CompanyTaxId,
            PersonName = PersonName,
            PersonRole = PersonRole,
            Email = Email,
            Phone = Phone
        };
    }

    /// <summary>
    /// YAML shape of one offer line. Quantities, prices and rates are stored as text through
    /// DecimalText, and TaxCode defaults to "23" when the key is absent.
    /// </summary>
    private sealed class Item
    {
        public string? LineId { get; set; }
        public string? ProductId { get; set; }
        public string? Kind { get; set; }
        public string NameSnapshot { get; set; } = "";
        public string? DescriptionSnapshot { get; set; }
        public string? Quantity { get; set; }
        public string? Unit { get; set; }
        public string? UnitPriceNet { get; set; }
        public string? DiscountRate { get; set; }
        public string TaxCode { get; set; } = "23";
        public string? PriceType { get; set; }
        public string? PriceDate { get; set; }
        public string? PriceSource { get; set; }
        public Basis? QuantityBasis { get; set; }
        public string? ReviewNote { get; set; }

        /// <summary>
        /// A zero discount and the Fixed price type are written as null, and ToItem restores
        /// exactly those defaults. LineId, Unit and TaxCode are written as they are.
        /// </summary>
        public static Item From(OfferItem i) => new()
        {
            LineId = i.LineId,
            ProductId = Text(i.ProductId),
            Kind = EnumText(i.Kind),
            NameSnapshot = i.NameSnapshot,
            DescriptionSnapshot = Text(i.DescriptionSnapshot),
            Quantity = DecimalText.Format(i.Quantity),
            Unit = i.Unit,
            UnitPriceNet = DecimalText.Format(i.UnitPriceNet),
            DiscountRate = i.DiscountRate == 0 ? null : DecimalText.Format(i.DiscountRate),
            TaxCode = i.TaxCode,
            PriceType = i.PriceType == CatalogPriceType.Fixed ? null : EnumText(i.PriceType),
            PriceDate = FormatDate(i.PriceDate),
            PriceSource = Text(i.PriceSource),
            QuantityBasis = i.QuantityBasis is { } basis ? Basis.From(basis) : null,
            ReviewNote = Text(i.ReviewNote)
        };

        /// <summary>
        /// line_id, quantity, unit and unit_price_net are mandatory. A missing kind gives Material,
        /// a missing discount 0 and a missing price type Fixed.
        /// </summary>
        public OfferItem ToItem()
        {
            var item = new OfferItem
            {
                LineId = Required(LineId, "line_id"),
                ProductId = ProductId,
                Kind = ParseEnum(Kind, ItemKind.Material, "kind"),
                NameSnapshot = NameSnapshot,
                DescriptionSnapshot = DescriptionSnapshot,
                Quantity = DecimalText.Parse(Required(Quantity, "quantity"), "quantity"),
                Unit = Required(Unit, "unit"),
                UnitPriceNet = DecimalText.Parse(Required(UnitPriceNet, "unit_price_net"), "unit_price_net"),
                DiscountRate = DiscountRate is null ? 0 : DecimalText.Parse(DiscountRate, "discount_rate"),
                TaxCode = TaxCode,
                PriceType = ParseEnum(PriceType, CatalogPriceType.Fixed, "price_type"),
                PriceDate = ParseDate(PriceDate, "price_date"),
                PriceSource = PriceSource,
                QuantityBasis = QuantityBasis?.ToBasis(),
                ReviewNote = ReviewNote
            };

            // The tax code is checked after the item is built, so field errors above take
            // precedence.
            if (!TaxRates.TryGet(TaxCode, out _)) throw new OfferFormatException("Nieznane oznaczenie VAT: " + TaxCode);
            return item;
        }
    }

    /// <summary>
    /// YAML shape of a quantity basis: the requested amount, waste rate, billing basis and optional
    /// packaging.
    /// </summary>
    private sealed class Basis
    {
        public string? RequestedQuantity { get; set; }
        public string? RequestedUnit { get; set; }
        public string? WasteRate { get; set; }
        public string? BillingBasis { get; set; }
        public Pack? Packaging { get; set; }

        /// <summary>
        /// WasteRate is always written, even when it is 0; packaging appears only when present.
        /// </summary>
        public static Basis From(QuantityBasis b) => new()
        {
            RequestedQuantity = DecimalText.Format(b.RequestedQuantity),
            RequestedUnit = b.RequestedUnit,
            WasteRate = DecimalText.Format(b.WasteRate),
            BillingBasis = EnumText(b.BillingBasis),
            Packaging = b.Packaging is { } packaging
                ? new Pack
                {
                    PackageUnit = packaging.PackageUnit,
                    ContentPerPackage = DecimalText.Format(packaging.ContentPerPackage),
                    ContentUnit = packaging.ContentUnit,
                    RoundUpToPackages = packaging.RoundUpToPackages
                }
                : null
        };

        /// <summary>
        /// Arguments go to the constructor in its positional order: quantity, unit, waste rate,
        /// packaging, billing basis. A missing waste rate gives 0 and a missing billing basis gives
        /// Content.
        /// </summary>
        public QuantityBasis ToBasis() => new(
            DecimalText.Parse(Required(RequestedQuantity, "requested_quantity"), "requested_quantity"),
            Required(RequestedUnit, "requested_unit"),
            WasteRate is null ? 0 : DecimalText.Parse(WasteRate, "waste_rate"),
            Packaging is { } pack
                ? new Packaging(
                    Required(pack.PackageUnit, "package_unit"),
                    DecimalText.Parse(Required(pack.ContentPerPackage, "content_per_package"), "content_per_package"),
                    Required(pack.ContentUnit, "content_unit"),
                    pack.RoundUpToPackages)
                : null,
            ParseEnum(BillingBasis, BillingBasisKind.Content, "billing_basis"));
    }

    /// <summary>
    /// YAML shape of packaging; all text fields are required when the packaging is read.
    /// </summary>
    private sealed class Pack
    {
        public string? PackageUnit { get; set; }
        public string? ContentPerPackage { get; set; }
        public string? ContentUnit { get; set; }
        /// <summary>
        /// The writer always emits this bool, so the true default applies only to files that leave
        /// the key out.
        /// </summary>
        public bool RoundUpToPackages { get; set; } = true;
    }
}
