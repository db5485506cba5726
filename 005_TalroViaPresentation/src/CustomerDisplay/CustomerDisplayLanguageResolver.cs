using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// Resolves the customer display's language over the same construction the till's own resolver uses —
/// the derivation rule is the point. The screen must never hold a parallel argument about which
/// catalog a language selects.
/// </summary>
/// <remarks>
/// <para>
/// <b>English is composed with itself on every path</b>, for the same reason the till's own resolver
/// composes it: it is the one catalog a source cannot take away mid-run, and the missing-language
/// report may consult a catalog, so it is loaded before the check.
/// </para>
/// </remarks>
[EditionFeature(Feature.CustomerDisplayScreen)]
public sealed class CustomerDisplayLanguageResolver
{
    private readonly ICatalogSource _source;
    private readonly Func<string?> _language;
    private readonly MissingResourcePolicy _policy;
    private readonly IMissingStringSink? _missing;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, StringCatalog> _catalogs = new(StringComparer.Ordinal);

    /// <summary>
    /// Takes a hook that reads the customer's stored language preference, so resolution is a read that
    /// cannot fail.
    /// </summary>
    public CustomerDisplayLanguageResolver(
        ICatalogSource source,
        Func<string?> language,
        MissingResourcePolicy policy = MissingResourcePolicy.ReportAndMark,
        IMissingStringSink? missing = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(language);

        _source = source;
        _language = language;
        _policy = policy;
        _missing = missing;
    }

    /// <summary>Builds the localiser the screen renders through, from the customer's stored preference.</summary>
    public ILocaliser Resolve()
    {
        // The preference is read on every Resolve, so a changed preference shows up the next time
        // the screen resolves, with no event needed.
        var preference = _language();
        var primary = string.IsNullOrWhiteSpace(preference)
            ? LanguageTag.English
            : LanguageTag.For(preference);

        // English is loaded before any other check, so it is in the cache by the time the
        // missing-language report runs.
        var english = Catalog(LanguageTag.English);
        if (primary == LanguageTag.English)
            return new Localiser(english, english, _policy, _missing);

        // Only what the source enumerates: an unshipped language cannot leave a half-translated screen
        // behind, same as the till.
        if (!_source.AvailableLanguages.Contains(primary))
        {
            // The report key carries the tag it was asked for, so each missing language is
            // reported separately; without a sink nothing is reported and the screen falls back to
            // English quietly.
            _missing?.MissingResource(
                ResourceKey.For("setting.hardware.customer_display.language.no_catalog." + primary.Value),
                primary);
            return new Localiser(english, english, _policy, _missing);
        }

        return new Localiser(Catalog(primary), english, _policy, _missing);
    }

    private StringCatalog Catalog(LanguageTag language)
    {
        // Both the lookup and the load happen inside the lock, so two threads resolving at the
        // same time load each language once; a slow Load holds up every other language while it
        // runs.
        using (_gate.EnterScope())
        {
            // Keyed by the tag's string value with ordinal comparison, so tags that differ only in
            // case are separate entries.
            if (_catalogs.TryGetValue(language.Value, out var existing))
                return existing;
            // If Load throws, nothing is cached, and the next Resolve tries again.
            var loaded = _source.Load(language);
            _catalogs[language.Value] = loaded;
            return loaded;
        }
    }
}
