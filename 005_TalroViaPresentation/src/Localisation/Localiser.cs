using System.Globalization;
using TalroVia.Core.Localisation;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Resolves keys against a primary catalog, then a secondary one, then applies the missing
/// policy.
///
/// The fallback chain is two steps by design. Missing Urdu translations surface in English, so
/// developers always know they are missing; the catalog-completeness test makes the English gap
/// unreachable in shipped builds.
/// </summary>
public sealed class Localiser : ILocaliser
{
    /// <summary>Placeholder for counts, standard across every pluralisable string.</summary>
    private const string CountPlaceholder = "count";

    /// <summary>The shop's identity-document variables every template may name directly,
    /// without the caller handing them in.</summary>
    private const string NationalId = "national_id", NationalIdName = "national_id_name", NationalIdExample = "national_id_example";

    /// <summary>
    /// Primary is the interface language; fallback is consulted only for keys the primary lacks.
    /// </summary>
    private readonly StringCatalog _primary;
    private readonly StringCatalog _fallback;
    private readonly MissingResourcePolicy _policy;
    private readonly IMissingStringSink? _missing;

    public Localiser(
        StringCatalog primary,
        StringCatalog fallback,
        MissingResourcePolicy policy,
        IMissingStringSink? missing = null)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(fallback);
        _primary = primary;
        _fallback = fallback;
        _policy = policy;
        _missing = missing;
    }

    /// <summary>The language and reading direction of the primary catalog.</summary>
    public LanguageTag Language => _primary.Language;

    /// <summary>Whether the shell should mirror its layout.</summary>
    public bool IsRightToLeft => _primary.Language.IsRightToLeft;

    /// <summary>Resolves a single-text string. A template naming the shop's identity document
    /// has it filled in; any other is only unescaped.</summary>
    public string Text(ResourceKey key)
    {
        // A template is filled only when it names the identity document; any other is just
        // unescaped, so a call without arguments does no dictionary work.
        var template = Template(key);
        if (!NamesIdentityDocument(template))
            return NamedPlaceholders.Unescape(template);
        return NamedPlaceholders.Format(template, IdentityDocumentArguments());
    }

    /// <inheritdoc cref="ILocaliser.Text(ResourceKey, IReadOnlyDictionary{string, string})" />
    public string Text(ResourceKey key, IReadOnlyDictionary<string, string> arguments)
    {
        // Arguments may be empty but never null.
        ArgumentNullException.ThrowIfNull(arguments);
        var template = Template(key);
        return NamedPlaceholders.Format(template, WithIdentityDocument(template, arguments));
    }

    /// <summary>The template a key resolves to before any placeholder is filled, or the form the
    /// missing policy gives.</summary>
    private string Template(ResourceKey key)
    {
        // Keys missing from both catalogues take the missing policy's form before any plural
        // check.
        var resolved = Resolve(key);
        if (resolved is null)
            return Missing(key);
        if (resolved.IsPlural)
            throw new InvalidOperationException(
                $"Resource '{key}' is a counted string. Call Plural, or the count decides nothing.");
        return resolved.Text;
    }

    /// <summary>Resolves a counted string, selects the form for the language and fills
    /// the placeholders together.</summary>
    public string Plural(
        ResourceKey key,
        int count,
        IReadOnlyDictionary<string, string>? arguments = null)
    {
        // A missing key returns the policy's form before the plural check, so a missing key never
        // throws the wrong-method error.
        var resolved = Resolve(key);
        if (resolved is null)
            return Missing(key);
        if (!resolved.IsPlural)
            throw new InvalidOperationException($"Resource '{key}' has a single text. Call Text.");

        // Primary wins per key exactly as Resolve does, so the language deciding a count's form
        // is the language that supplied the string rather than an inherited fallback tag.
        var language = _primary.TryGet(key, out _) ? _primary.Language : _fallback.Language;
        // The count picks the form by the supplying catalogue's plural rules: Urdu and English can
        // choose different forms for the same count.
        var template = resolved.Form(PluralRules.Select(language, count));
        // The caller's map is copied, so adding the count never changes the caller's dictionary.
        var supplied = arguments is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(arguments, StringComparer.Ordinal);
        // A caller's own count entry wins; otherwise the count is filled with invariant digits, so
        // 1234 reads "1234" rather than a culture's own digits or separators.
        if (!supplied.ContainsKey(CountPlaceholder))
            supplied[CountPlaceholder] = count.ToString(CultureInfo.InvariantCulture);

        // The document's own placeholders are filled from the selected form, so every counted
        // string that names the shop's national id resolves it without handing it in per call.
        return NamedPlaceholders.Format(template, WithIdentityDocument(template, supplied));
    }

    /// <summary>Whether a template names any of the shop's identity-document variables.</summary>
    private static bool NamesIdentityDocument(string template) =>
        template.Contains("{" + NationalId, StringComparison.Ordinal);

    /// <summary>The current shop's identity document, under the placeholders every template may
    /// name without a caller handing them in.</summary>
    private static Dictionary<string, string> IdentityDocumentArguments()
    {
        // The shop's current document is read on each call, so a change of document shows up in
        // the next string.
        var document = ShopNationalId.Current;
        return new(StringComparer.Ordinal) { [NationalId] = document.ShortName,
            [NationalIdName] = document.FullName,
            [NationalIdExample] = document.Example };
    }

    /// <summary>The caller's map with the document's variables filled in for a template that names
    /// them, the caller's own entries winning. A template naming none pays no allocation.</summary>
    private static IReadOnlyDictionary<string, string> WithIdentityDocument(string template, IReadOnlyDictionary<string, string> arguments)
    {
        // Only a template naming the document gets a merged copy; otherwise the caller's map
        // passes through as it stands.
        if (!NamesIdentityDocument(template))
            return arguments;
        var merged = new Dictionary<string, string>(arguments, StringComparer.Ordinal);
        // TryAdd keeps an entry the caller already supplied under the same name.
        foreach ((string name, string value) in IdentityDocumentArguments())
            merged.TryAdd(name, value);
        return merged;
    }

    /// <summary>Resolves the primary catalogue first, then the fallback (reported to the
    /// sink as a missing translation).</summary>
    private StringResource? Resolve(ResourceKey key)
    {
        // Each key is looked up in the primary catalogue first, so the primary wins key by key.
        if (_primary.TryGet(key, out var resource))
            return resource;
        if (_fallback.TryGet(key, out var fallbackResource))
        {
            // A fallback hit still resolves, but it is reported against the primary language as a
            // missing translation.
            _missing?.MissingTranslation(key, _primary.Language);
            return fallbackResource;
        }
        return null;
    }

    /// <summary>Routes a key missing from every catalogue through the policy.</summary>
    private string Missing(ResourceKey key)
    {
        // A key is reported before the policy acts, so it is counted even when the policy then
        // throws.
        _missing?.MissingResource(key, _primary.Language);
        return _policy switch
        {
            MissingResourcePolicy.Raise => throw MissingResourceException.For(key),
            MissingResourcePolicy.ReportAndMark => $"«{key}»",
            _ => throw new InvalidOperationException(
                $"Unhandled missing-resource policy '{_policy}'."),
        };
    }
}
