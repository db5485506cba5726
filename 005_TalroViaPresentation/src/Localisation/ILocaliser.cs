using TalroVia.Application.Sales;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The presentation layer's view of the strings (glossary: *Localiser*). Wrapping rather than
/// exposing lets the active language switch without the rest of the app noticing.
/// </summary>
public interface ILocaliser
{
    /// <summary>
    /// The tag in force now: nothing outside Strings recognises a named language.
    /// </summary>
    LanguageTag Language { get; }

    /// <summary>
    /// Whether the active language lays out right to left: asked of no other part
    /// of the product, and a strings-only language changes it.
    /// </summary>
    bool IsRightToLeft { get; }

    /// <summary>
    /// Returns the string for the key in the language in force now. Ask again after a language
    /// change, because an earlier result is in the old language.
    /// </summary>
    string Text(ResourceKey key);

    /// <summary>
    /// Fills the string's named placeholders from the arguments. InputMessages uses the names
    /// "limit" and "length".
    /// </summary>
    string Text(ResourceKey key, IReadOnlyDictionary<string, string> arguments);

    /// <summary>
    /// Picks the plural form for the count in the active language, since languages differ in how
    /// many plural forms they have.
    /// </summary>
    string Plural(ResourceKey key, int count, IReadOnlyDictionary<string, string>? arguments = null);

    /// <summary>
    /// The bindings the host has for this person: read,
    /// never written - every seam except the one that sets it reads it, and the shortcuts slice's
    /// *reserved for the host* is honoured because the host stands here writing the map.
    /// </summary>
    ShortcutMap Keyboard => ShortcutMap.Shipped;
}
