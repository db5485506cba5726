using System.Collections.Frozen;

namespace TalroVia.Presentation.Localisation;

/// <summary>
///   One catalog entry that is not a plain name/value pair: either a single
///   context-bearing text, or a set of text forms chosen by quantity.
///   Resolution returns this type and never falls back to another
///   language, never returns <c>null</c>, and never returns the catalog
///   key in place of a missing entry.
/// </summary>
/// <remarks>
///   Plural forms are per language. Bosnian, Serbian and Croatian need the
///   <see cref="PluralCategory.Few"/> form even though English needs only
///   two. Callers supply the categories the current language defines;
///   <see cref="Form"/> falls back to <see cref="PluralCategory.Other"/>,
///   which every language is required to define.
/// </remarks>
public sealed class StringResource
{
	private readonly object _content;
	private readonly Notes? _notes;

	private StringResource(object content, string? context, string? translatedFrom)
	{
		_content = content;
		// With neither note given, no Notes is allocated, and Context and TranslatedFrom both read
		// null through it.
		_notes = context is null && translatedFrom is null
			? null
			: new Notes(context, translatedFrom);
	}

	/// <summary>
	/// The content is either a string or a frozen category map; the type test is the only record of
	/// which kind this is.
	/// </summary>
	private FrozenDictionary<PluralCategory, string>? Plurals =>
		_content as FrozenDictionary<PluralCategory, string>;

	/// <summary>The text, or <c>null</c> when this has plural forms.</summary>
	public string? Text => _content as string;

	/// <summary>The translator's note, or <c>null</c>.</summary>
	public string? Context => _notes?.Context;

	/// <summary>The language this entry was translated from, or <c>null</c>.</summary>
	public string? TranslatedFrom => _notes?.TranslatedFrom;

	/// <summary>True when the text depends on a quantity.</summary>
	public bool IsPlural => _content is FrozenDictionary<PluralCategory, string>;

	/// <summary>
	///   The categories this language defines for the entry, or none when it
	///   is not plural. <see cref="Form"/> accepts any of them.
	/// </summary>
	public IReadOnlyCollection<PluralCategory> DefinedCategories =>
		Plurals is { } forms
			? [.. forms.Keys.Order()]
			: [];

	/// <summary>
	///   Text that has no plural forms. The context is required: a string with
	///   no note about where it appears is the ambiguity this layer exists to
	///   remove.
	/// </summary>
	public static StringResource Plain(
		string text,
		string context,
		string? translatedFrom = null)
	{
		// The text may be empty, but the context may not even be whitespace.
		ArgumentNullException.ThrowIfNull(text);
		ArgumentException.ThrowIfNullOrWhiteSpace(context);
		return new StringResource(text, context, translatedFrom);
	}

	/// <summary>
	///   Plain text from a catalog that ships no context notes. Used only by
	///   <see cref="RuntimeCatalog"/>; compiled entries take
	///   <see cref="Plain"/>.
	/// </summary>
	internal static StringResource RuntimePlain(
		string text,
		string? translatedFrom) => new(text, null, translatedFrom);

	/// <summary>Plural forms from a catalog that ships no context notes.</summary>
	internal static StringResource RuntimePlural(
		IReadOnlyDictionary<PluralCategory, string> forms,
		string? translatedFrom)
	{
		// Unlike Plural, forms is not null-checked here, and the context is always null, so
		// Context reads null for every runtime entry.
		if (!forms.ContainsKey(PluralCategory.Other))
		{
			throw new ArgumentException(
				"A plural entry must define the 'other' form; every language has one.",
				nameof(forms));
		}

		return new StringResource(
			forms.ToFrozenDictionary(),
			null,
			translatedFrom);
	}

	/// <summary>
	///   Plural text. The context is required under the same rule as
	///   <see cref="Plain"/>. <see cref="PluralCategory.Other"/> is mandatory:
	///   it is the form every language agrees on and the one
	///   <see cref="Form"/> falls back to, so a catalog that omits it is
	///   rejected at the point of definition.
	/// </summary>
	public static StringResource Plural(
		IReadOnlyDictionary<PluralCategory, string> forms,
		string context,
		string? translatedFrom = null)
	{
		ArgumentNullException.ThrowIfNull(forms);
		ArgumentException.ThrowIfNullOrWhiteSpace(context);

		if (!forms.ContainsKey(PluralCategory.Other))
		{
			throw new ArgumentException(
				"A plural entry must define the 'other' form; every language has one.",
				nameof(forms));
		}

		// Freezing copies the forms, so later changes to the caller's dictionary do not reach this
		// entry.
		return new StringResource(
			forms.ToFrozenDictionary(),
			context,
			translatedFrom);
	}

	/// <summary>
	///   The text to show for <paramref name="category"/>. An entry with
	///   plural forms falls back to <see cref="PluralCategory.Other"/> when
	///   the requested form is not defined.
	/// </summary>
	public string Form(PluralCategory category)
	{
		// A single-text entry has no forms to fall back on, so asking it for one is a caller error
		// rather than a lookup miss.
		if (!IsPlural)
		{
			throw new InvalidOperationException(
				"This entry has a single text, not plural forms. Use Text.");
		}

		// IsPlural just confirmed the content is the frozen dictionary, so Plurals cannot be null
		// here.
		var forms = Plurals!;
		// Other always exists because both plural factories reject a set without it, so the
		// fallback indexer cannot throw.
		return forms.TryGetValue(category, out var text)
			? text
			: forms[PluralCategory.Other];
	}

	private sealed record Notes(string? Context, string? TranslatedFrom);
}
