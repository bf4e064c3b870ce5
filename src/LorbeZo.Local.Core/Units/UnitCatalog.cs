namespace LorbeZo.Local.Core.Units;

/// <summary>Definicja jednostki miary ze słownika seedu.</summary>
public sealed record UnitDefinition(
	string Code,
	string Symbol,
	string Name,
	QuantityKind Kind,
	decimal? ToBase);

/// <summary>
/// Słownik jednostek miary oraz normalizacja zapisu użytkownika do kodu kanonicznego.
/// Przeliczniki do jednostki bazowej (szt / m / m² / m³ / kg) wyłącznie dla jednostek
/// o identycznym wymiarze.
/// </summary>
public static class UnitCatalog
{
	/// <summary>Słownik seedu — 16 pozycji.</summary>
	public static readonly IReadOnlyList<UnitDefinition> All =
	[
		new("szt", "szt.", "sztuka", QuantityKind.Count, 1m),
		new("m", "m", "metr", QuantityKind.Length, 1m),
		new("mb", "mb", "metr bieżący", QuantityKind.Length, 1m),
		new("m2", "m²", "metr kwadratowy", QuantityKind.Area, 1m),
		new("m3", "m³", "metr sześcienny", QuantityKind.Volume, 1m),
		new("l", "l", "litr", QuantityKind.Volume, 0.001m),
		new("kg", "kg", "kilogram", QuantityKind.Mass, 1m),
		new("t", "t", "tona", QuantityKind.Mass, 1000m),
		new("godz", "godz.", "godzina", QuantityKind.Time, null),
		new("dzien", "dzień", "dzień", QuantityKind.Time, null),
		new("kpl", "kpl.", "komplet", QuantityKind.Set, null),
		new("usl", "usługa", "usługa", QuantityKind.Service, null),
		new("opak", "opak.", "opakowanie", QuantityKind.Package, null),
		new("worek", "worek", "worek", QuantityKind.Package, null),
		new("paczka", "paczka", "paczka", QuantityKind.Package, null),
		new("paleta", "paleta", "paleta", QuantityKind.Package, null),
	];

	/// <summary>Aliasy wejściowe (klucz w formie kanonicznej) → kod słownika.</summary>
	private static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
	{
		["sztuka"] = "szt",
		["sztuki"] = "szt",
		["sz"] = "szt",
		["pcs"] = "szt",
		["kom"] = "szt",
		["m.b"] = "mb",
		["mbież"] = "mb",
		["m^2"] = "m2",
		["mkw"] = "m2",
		["m.kw"] = "m2",
		["m^3"] = "m3",
		["litr"] = "l",
		["ltr"] = "l",
		["h"] = "godz",
		["godzina"] = "godz",
		["rbh"] = "godz",
		["r-g"] = "godz",
		["dni"] = "dzien",
		["komplet"] = "kpl",
		["kompl"] = "kpl",
		["zestaw"] = "kpl",
		["usł"] = "usl",
		["ryczałt"] = "usl",
		["op"] = "opak",
		["opakowanie"] = "opak",
		["wor"] = "worek",
		["pal"] = "paleta",
	};

	/// <summary>
	/// ToDictionary throws on a repeated code, so codes in All must be unique. Every alias target
	/// must also be a code here, or the lookup in TryParse throws.
	/// </summary>
	private static readonly Dictionary<string, UnitDefinition> ByCode =
		All.ToDictionary(u => u.Code, StringComparer.Ordinal);

	/// <summary>Definicja jednostki po kodzie kanonicznym.</summary>
	public static bool TryGet(string code, out UnitDefinition unit) => ByCode.TryGetValue(code, out unit!);

	/// <summary>Definicja jednostki po kodzie kanonicznym.</summary>
	public static UnitDefinition Get(string code) => TryGet(code, out var unit)
		? unit
		: throw new ArgumentException($"Nieznana jednostka: {code}", nameof(code));

	/// <summary>Etykieta wyświetlania (symbol) dla kodu; nieznany kod → tekst jak zapisano.</summary>
	public static string Symbol(string code) => TryGet(code, out var unit) ? unit.Symbol : code;

	/// <summary>
	/// Rozpoznaje wejście użytkownika: przycięcie, małe litery, usunięcie spacji, ucięcie
	/// końcowego <c>.</c>; dopasowanie: kod słownika → symbol (też z kropką) → nazwa → alias.
	/// Brak dopasowania → <c>false</c> i <c>null</c>.
	/// </summary>
	public static bool TryParse(string text, out UnitDefinition? unit)
	{
		// Example: " M. B. " becomes key "m.b." and bare "m.b", which the alias table maps to mb.
		var key = text.Trim().ToLowerInvariant().Replace(" ", "", StringComparison.Ordinal);
		var bare = key.TrimEnd('.');

		// The first unit in list order that matches by code, dotless symbol or spaceless name
		// wins. Example: "Metr bieżący" matches mb by name.
		UnitDefinition? hit = key.Length == 0
			? null
			: All.FirstOrDefault(u =>
				u.Code == bare
				|| u.Symbol.TrimEnd('.') == bare
				|| u.Name.Replace(" ", "", StringComparison.Ordinal) == bare);

		// Aliases are consulted only when no unit matched directly.
		if (hit is null && Aliases.TryGetValue(bare, out var canonical))
		{
			hit = ByCode[canonical];
		}

		unit = hit;
		return hit is not null;
	}

	/// <summary>
	/// Konwersja wartości ilościowej: dozwolona wyłącznie dla tego samego <see cref="QuantityKind"/>
	/// (oba kody muszą mieć przelicznik). Brak zgodności → <c>false</c>.
	/// </summary>
	public static bool TryConvert(decimal value, string fromCode, string toCode, out decimal result)
	{
		result = default;
		// Equal codes return the value unchanged before any lookup, even for units without a
		// factor or codes not in the catalog.
		if (fromCode == toCode)
		{
			result = value;
			return true;
		}

		// Both units must share a kind and both must have a factor. Time, set, service and package
		// units therefore never convert to another code.
		if (!TryGet(fromCode, out var from)
			|| !TryGet(toCode, out var to)
			|| from.Kind != to.Kind
			|| from.ToBase is not { } fromBase
			|| to.ToBase is not { } toBase)
		{
			return false;
		}

		// Converts through the base unit. Example: 2 t to kg is 2 × 1000 / 1 = 2000. 500 l to m3
		// is 500 × 0.001 / 1 = 0.5.
		result = value * fromBase / toBase;
		return true;
	}
}
