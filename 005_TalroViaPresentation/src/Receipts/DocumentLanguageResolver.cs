using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Turns the configured printing language into the pair of localisers a document is composed
/// with - the single place that knows what <c>bilingual</c> means, so that no document ever has
/// to.
/// </summary>
public sealed class DocumentLanguageResolver
{
    /// <summary>
    /// The token the configured language may hold. It is not a language: it asks for two of
    /// them, sorted by <see cref="BilingualArrangement"/>.
    /// </summary>
    public const string BilingualToken = "bilingual";

    /// <summary>
    /// The prefix of the key a missing catalogue is reported under; the language tag follows it.
    /// </summary>
    private const string NoCatalogKeyPrefix = "documents.language.no_catalog.";

    private readonly ICatalogSource _source;
    private readonly Func<string> _language;
    private readonly Func<string> _arrangement;
    private readonly MissingResourcePolicy _policy;
    private readonly IMissingStringSink? _missing;

    private readonly Lock _gate = new();
    private readonly Dictionary<string, StringCatalog> _catalogs = new(StringComparer.Ordinal);

    /// <summary>
    /// New resolver.
    /// </summary>
    /// <param name="source">Where a language's catalogue comes from.</param>
    /// <param name="language">The configured printing language.</param>
    /// <param name="arrangement">The configured bilingual arrangement.</param>
    /// <param name="policy">How a sentence no catalogue can answer is handled.</param>
    /// <param name="missing">
    /// Where a key the catalogue does not contain, or a language with no catalogue, is reported.
    /// </param>
    public DocumentLanguageResolver(
        ICatalogSource source,
        Func<string> language,
        Func<string> arrangement,
        MissingResourcePolicy policy = MissingResourcePolicy.ReportAndMark,
        IMissingStringSink? missing = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(arrangement);

        _source = source;
        _language = language;
        _arrangement = arrangement;
        _policy = policy;
        _missing = missing;
    }

    /// <summary>Which language or pair every piece of text on a document is composed with.</summary>
    public DocumentLanguages Resolve()
    {
        var configured = _language();

        // The token is matched exactly and case-sensitively; any other spelling is treated as a
        // language tag.
        if (string.Equals(configured, BilingualToken, StringComparison.Ordinal))
        {
            return Bilingual();
        }

        return new DocumentLanguages(For(Tag(configured)), null);
    }

    /// <remarks>
    /// English always takes part. The language it is paired with is the first available one
    /// other than English. English is the primary line only when the arrangement is
    /// <see cref="BilingualArrangement.EnglishPrimary"/>; otherwise the other language comes first.
    /// </remarks>
    private DocumentLanguages Bilingual()
    {
        var english = For(LanguageTag.English);

        // Order follows the catalogue source, so which language pairs with English depends on the
        // order AvailableLanguages yields.
        IEnumerator<LanguageTag> others = _source.AvailableLanguages
            .Where(tag => tag != LanguageTag.English).GetEnumerator();

        // With nothing else available there is nothing to print beside English, and a bilingual
        // document is an ordinary English one.
        if (!others.MoveNext())
        {
            return new DocumentLanguages(english, null);
        }

        var second = others.Current;

        // An unreadable arrangement setting falls back to Stacked, which puts the other language
        // first.
        if (!Enum.TryParse(_arrangement(), out BilingualArrangement arrangement))
        {
            arrangement = BilingualArrangement.Stacked;
        }

        return arrangement == BilingualArrangement.EnglishPrimary
            ? new DocumentLanguages(english, For(second))
            : new DocumentLanguages(For(second), english);
    }

    /// <remarks>
    /// A blank setting means English.
    /// </remarks>
    private static LanguageTag Tag(string configured) =>
        string.IsNullOrWhiteSpace(configured) ? LanguageTag.English : LanguageTag.For(configured);

    /// <remarks>
    /// The single place a localiser for a language is built. Both arms of a bilingual document
    /// come from here, so they are always constructed the same way.
    /// </remarks>
    private Localiser For(LanguageTag language)
    {
        // English is always loaded, because every localiser uses it as the fallback catalogue.
        var english = Catalog(LanguageTag.English);

        if (language == LanguageTag.English)
        {
            return new Localiser(english, english, _policy, _missing);
        }

        // A language with no catalogue is reported through the missing-string sink and falls
        // back to English rather than throwing.
        if (!_source.AvailableLanguages.Contains(language))
        {
            // The key carries the tag, e.g. a missing "de" is reported under
            // "documents.language.no_catalog.de".
            _missing?.MissingResource(ResourceKey.For($"{NoCatalogKeyPrefix}{language.Value}"), language);

            return new Localiser(english, english, _policy, _missing);
        }

        return new Localiser(Catalog(language), english, _policy, _missing);
    }

    private StringCatalog Catalog(LanguageTag language)
    {
        // One lock covers both lookup and load, so concurrent resolves load each catalogue only
        // once, at the cost of holding the lock during the load.
        using (_gate.EnterScope())
        {
            if (_catalogs.TryGetValue(language.Value, out var cached))
            {
                return cached;
            }

            var catalog = _source.Load(language);
            _catalogs[language.Value] = catalog;

            return catalog;
        }
    }
}
