/*
 * ValidationErrors collects messages per field name, compared ordinally, and Add and AddIf return
 * the same instance so checks can be chained before one ThrowIfAny call passes the whole map on.
 * Ids builds record identifiers from a prefix and a version-7 GUID.
 */
namespace LorbeZo.Local.Core;

/// <summary>Zbiera błędy walidacji pola-po-polu; rzuca jeden wyjątek z pełną listą.</summary>
public sealed class ValidationErrors
{
	private readonly Dictionary<string, List<string>> _errors = new(StringComparer.Ordinal);

	public bool Has(string field) => _errors.ContainsKey(field);

	public ValidationErrors Add(string field, string message)
	{
		if (!_errors.TryGetValue(field, out var list))
		{
			// The first message for a field creates its list, and later messages append to it, so
			// repeated messages are kept in order.
			_errors[field] = list = [];
		}

		list.Add(message);
		return this;
	}

	public ValidationErrors AddIf(bool condition, string field, string message)
		=> condition ? Add(field, message) : this;

	public void ThrowIfAny() => DomainValidationException.ThrowIfAny(_errors);
}

/// <summary>Generator identyfikatorów rekordów: <c>{prefix}_{uuid-v7 bez myślników}</c>.</summary>
public static class Ids
{
	/// <summary>
	/// Format N gives 32 hex digits without hyphens, so Offer() yields "off_" followed by 32
	/// characters.
	/// </summary>
	public static string New(string prefix) => $"{prefix}_{Guid.CreateVersion7():N}";

	public static string Offer() => New("off");

	public static string Product() => New("prd");

	public static string Client() => New("cli");

	public static string Investment() => New("inv");

	public static string Line() => New("ln");

	public static string Operation() => New("op");

	public static string Asset() => New("ast");

	public static string Import() => New("imp");

	public static string Merge() => New("mrg");

	public static string SyncEnvelope() => New("senv");

	public static string SyncApply() => New("sapp");
}
