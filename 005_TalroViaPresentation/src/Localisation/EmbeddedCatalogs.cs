using System.Collections.Concurrent;
using System.Reflection;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Reads the string catalogs compiled into the executable. There are no catalog files on disk: a till
/// machine's directory belongs to its administrator and must not hold anything the cashier can see.
/// </summary>
public static class EmbeddedCatalogs
{
    private const string ResourcePrefix = "TalroVia.Presentation.Localisation.Strings.";
    private const string FileExtension = ".json";

    /// <summary>
    /// One parsed catalog per language code, kept for the life of the process. The codes are
    /// compared ordinally, so "pt-BR" and "pt-br" are two separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, StringCatalog> Parsed =
        new(StringComparer.Ordinal);

    public static StringCatalog Load(LanguageTag language)
        => Parsed.GetOrAdd(language.Value, static code => Parse(code));

    /// <summary>
    /// The string catalog resource names this assembly embeds — the fixed prefix and suffix removed,
    /// leaving each code as it is written in the name: <c>en</c> or <c>pt-BR</c>. Code is never
    /// derived from a name, because a case fold turns <c>pt-BR</c> into <c>pt-br</c>, which names a
    /// catalog that does not exist.
    /// </summary>
    private static IEnumerable<string> CodesInResources(Assembly assembly)
    {
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                || !name.EndsWith(FileExtension, StringComparison.Ordinal))
            {
                continue;
            }

            // This takes the code out of the name by slicing off the known prefix and suffix. The
            // code keeps its exact case, since the catalog lookup builds the resource name back
            // from it.
            var code = name[ResourcePrefix.Length..^FileExtension.Length];
            // A name made of the prefix and the suffix alone leaves an empty code, and it is
            // skipped rather than offered as a language.
            if (code.Length > 0)
            {
                yield return code;
            }
        }
    }

    private static StringCatalog Parse(string code)
    {
        var resourceName = $"{ResourcePrefix}{code}{FileExtension}";
        var assembly = typeof(EmbeddedCatalogs).Assembly;
        // A language with no embedded catalog throws, and the message lists every resource name so
        // that a misspelt code can be seen.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException(
                $"No embedded string catalog '{resourceName}'. Available: {string.Join(", ", assembly.GetManifestResourceNames())}");

        // checked makes a resource longer than int.MaxValue bytes throw, where it would otherwise
        // be cut down to a wrong array size.
        var bytes = new byte[checked((int)stream.Length)];
        // ReadExactly fills the whole buffer or throws; a single Read call may return fewer bytes.
        stream.ReadExactly(bytes);
        return StringCatalog.ParseRuntime(bytes);
    }

    public static StringCatalog LoadEnglish() => Load(LanguageTag.English);

    /// <summary>
    /// Every catalog compiled into this binary — the whole roster an administrator's shift choice
    /// chooses from, so a new catalog reaches the till simply by being added.
    /// </summary>
    public static IReadOnlyList<LanguageTag> AvailableLanguages()
    {
        // The codes are sorted ordinally so the list comes out the same on every machine, whatever
        // its culture.
        var codes = CodesInResources(typeof(EmbeddedCatalogs).Assembly)
            .Order(StringComparer.Ordinal)
            .ToList();

        // English is the tongue the application is written first in, so it is listed before the
        // alphabet has its say. Everything else follows.
        if (codes.Remove("en"))
        {
            // If no "en" catalog is embedded, Remove returns false and the list stays in plain
            // ordinal order.
            codes.Insert(0, "en");
        }

        return [.. codes.Select(LanguageTag.For)];
    }
}

public sealed class EmbeddedCatalogSource : ICatalogSource
{
    public StringCatalog Load(LanguageTag language) => EmbeddedCatalogs.Load(language);

    /// <summary>
    /// This is read once when the source is built, so a catalog has to be embedded before the
    /// program starts to appear here.
    /// </summary>
    public IReadOnlyList<LanguageTag> AvailableLanguages { get; } = EmbeddedCatalogs.AvailableLanguages();
}
