using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// One parsed authoring catalogue.
///
/// The catalogues under assets/strings are the human-readable authoring
/// source: they carry context, translation status and plural
/// forms in a layout a translator can read. The parsed entries are held by key
/// with ordinal comparison.
///
/// The parse is a PRODUCT concern, not a test one: the runtime loader
/// must read THE SAME catalogue the tests read, so a second JSON implementation
/// elsewhere is maintenance debt the moment two answers disagree.
/// </summary>
public sealed class StringCatalog
{
    /// <summary>
    /// Keyed by resource name with ordinal comparison in both parsers, so two keys differing only
    /// in case are two separate entries.
    /// </summary>
    private readonly Dictionary<string, StringResource> _entries;

    /// <summary>
    /// Private so a catalogue only comes from Parse or ParseRuntime; the dictionary passed in is
    /// taken as is and not copied.
    /// </summary>
    private StringCatalog(LanguageTag language, Dictionary<string, StringResource> entries)
    {
        Language = language;
        _entries = entries;
    }

    public LanguageTag Language { get; }

    /// <summary>
    /// Sorted ordinally on every read, so callers see a stable order no matter how the JSON listed
    /// the keys.
    /// </summary>
    public IReadOnlyCollection<string> Keys
    {
        get
        {
            var keys = new List<string>();
            // A new list is built on each call; changing it cannot reach the catalogue's own
            // dictionary.
            keys.AddRange(_entries.Keys.Order(StringComparer.Ordinal));
            return new CountedReadOnlyCollection<string>(keys);
        }
    }

    /// <summary>
    /// Parses a language catalogue.
    ///
    /// <para>A string with no translator context -
    /// or with neither a literal nor a plural set - is not loaded at all. Both are
    /// invalid data by the register, and a catalogue that cannot be understood must
    /// fail here, where the message says which key and why.</para>
    ///
    /// <para>The document is read with <see cref="JsonDocument"/> deliberately,
    /// not by attribute binding: the catalogues are data with an ARBITRARY key
    /// set, and binding a Dictionary of a model type demands members the
    /// catalogue does not have (<c>Dictionary&lt;string, StringResource&gt;</c>).</para>
    /// </summary>
    public static StringCatalog Parse(string json)
    {
        // Null, empty or whitespace-only input throws an argument error here, before the JSON
        // parser ever sees it.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // A missing 'language' property and one whose value is JSON null both fail with the same
        // message, because GetString yields null for a null token.
        if (!root.TryGetProperty("language", out var languageProperty) ||
            languageProperty.GetString() is not { } tag)
        {
            throw new InvalidDataException("A string catalog must declare its 'language'.");
        }

        // A 'strings' property is required, but its kind is not checked here; a value that is not
        // an object throws from EnumerateObject instead.
        if (!root.TryGetProperty("strings", out var strings))
        {
            throw new InvalidDataException("A string catalog must carry a 'strings' object.");
        }

        var entries = new Dictionary<string, StringResource>(StringComparer.Ordinal);
        foreach (var entry in strings.EnumerateObject())
        {
            // Add throws on a repeated key, so a duplicate in the authoring file fails the load
            // rather than the later value winning.
            entries.Add(entry.Name, ReadEntry(entry));
        }

        return new StringCatalog(LanguageTag.For(tag), entries);
    }

    /// <summary>
    /// The RUNTIME reader: one forward pass over the
    /// UTF-8 bytes, pooling identical text strings across entries (the property
    /// names keep Ordinal equality). The authoring Parse above stays the schema
    /// authority the catalogue conformance tests read; these two must agree.
    /// </summary>
    public static StringCatalog ParseRuntime(ReadOnlySpan<byte> utf8)
    {
        // Reader options are left at their defaults, so comments and trailing commas in the
        // runtime bytes make the reader throw.
        var reader = new System.Text.Json.Utf8JsonReader(utf8);
        string? tag = null;
        Dictionary<string, StringResource>? entries = null;

        ExpectToken(ref reader, System.Text.Json.JsonTokenType.StartObject, "the document");
        // The loop ends at the first token that is not a property name, which at this level is the
        // root's closing brace; anything after it is never read.
        while (reader.Read() && reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
        {
            if (reader.ValueTextEquals("language"u8))
            {
                ExpectToken(ref reader, System.Text.Json.JsonTokenType.String, "'language'");
                // If 'language' appears more than once, the last value wins here, unlike duplicate
                // resource keys, which are refused.
                tag = reader.GetString();
            }
            else if (reader.ValueTextEquals("strings"u8))
            {
                ExpectToken(ref reader, System.Text.Json.JsonTokenType.StartObject, "'strings'");
                // A second 'strings' object would replace the first wholesale, not merge with it.
                entries = ReadRuntimeEntries(ref reader);
            }
            else
            {
                // Unknown top-level properties are skipped: Read moves onto the value and Skip
                // passes over the whole object or array, so extra metadata does not break the
                // load.
                reader.Read();
                reader.Skip();
            }
        }

        // Checked after the whole pass because the two properties may come in either order.
        if (tag is null)
        {
            throw new InvalidDataException("A string catalog must declare its 'language'.");
        }

        if (entries is null)
        {
            throw new InvalidDataException("A string catalog must carry a 'strings' object.");
        }

        // The dictionary is only read after loading, so its spare capacity is released once.
        entries.TrimExcess();
        return new StringCatalog(LanguageTag.For(tag), entries);
    }

    private static Dictionary<string, StringResource> ReadRuntimeEntries(
        ref System.Text.Json.Utf8JsonReader reader)
    {
        var entries = new Dictionary<string, StringResource>(StringComparer.Ordinal);
        var pool = new Dictionary<string, string>(StringComparer.Ordinal);
        while (reader.Read() && reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
        {
            var name = reader.GetString()!;
            // The runtime reader is checked by hand because it builds the dictionary entry by
            // entry; the message matches the intent of Parse's Add, which refuses the same case.
            if (entries.ContainsKey(name))
            {
                // A key that appears twice is refused, never silently overwritten.
                throw new InvalidDataException($"Resource '{name}' appears more than once.");
            }

            entries.Add(name, ReadRuntimeEntry(ref reader, name, pool));
        }

        return entries;
    }

    private static StringResource ReadRuntimeEntry(
        ref System.Text.Json.Utf8JsonReader reader,
        string key,
        Dictionary<string, string> texts)
    {
        ExpectToken(ref reader, System.Text.Json.JsonTokenType.StartObject, $"resource '{key}'");
        string? text = null;
        string? source = null;
        Dictionary<PluralCategory, string>? plurals = null;

        while (reader.Read() && reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
        {
            if (reader.ValueTextEquals("text"u8))
            {
                ExpectToken(ref reader, System.Text.Json.JsonTokenType.String, $"'text' of '{key}'");
                // Pooling means two entries with identical text share one string instance, so a
                // catalogue with many repeated words holds one copy of each.
                text = Pooled(texts, reader.GetString()!);
            }
            else if (reader.ValueTextEquals("plurals"u8))
            {
                ExpectToken(ref reader, System.Text.Json.JsonTokenType.StartObject, $"'plurals' of '{key}'");
                plurals = ReadRuntimePlurals(ref reader, key, texts);
            }
            else if (reader.ValueTextEquals("source"u8))
            {
                // Read before Skip: only a STRING value is kept - any other value
                // means no source.
                reader.Read();
                // After this Read the reader sits on the value; Skip does nothing for a single
                // scalar token and passes over a nested object or array, so any value shape is
                // consumed.
                source = reader.TokenType == System.Text.Json.JsonTokenType.String
                    ? reader.GetString()
                    : null;
                reader.Skip();
            }
            else
            {
                reader.Read();
                reader.Skip();
            }
        }

        // Plurals take precedence: an entry carrying both 'text' and 'plurals' loads as plural and
        // its text is dropped, the same order ReadEntry uses.
        if (plurals is not null)
        {
            // Unlike Parse, no context is required or kept here; the runtime entry carries only
            // text, plurals and source.
            return StringResource.RuntimePlural(plurals, source);
        }

        if (text is not null)
        {
            return StringResource.RuntimePlain(text, source);
        }

        throw new InvalidDataException($"Resource '{key}' has neither 'text' nor 'plurals'.");
    }

    private static Dictionary<PluralCategory, string> ReadRuntimePlurals(
        ref System.Text.Json.Utf8JsonReader reader,
        string key,
        Dictionary<string, string> texts)
    {
        var plurals = new Dictionary<PluralCategory, string>();
        while (reader.Read() && reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
        {
            var categoryName = reader.GetString()!;
            // Case is ignored, so "One" and "one" both match; Cardinal is an enum member but not a
            // form name, so it is refused like an unknown word. An empty plurals object is
            // accepted and yields an empty form set.
            if (!Enum.TryParse<PluralCategory>(categoryName, ignoreCase: true, out var category)
                || category == PluralCategory.Cardinal)
            {
                throw new InvalidDataException(
                    $"Resource '{key}' names plural category '{categoryName}', which is not a CLDR category.");
            }

            ExpectToken(ref reader, System.Text.Json.JsonTokenType.String, $"the '{categoryName}' form of '{key}'");
            // Add throws on a form repeated under different casing, for example "one" and "ONE".
            plurals.Add(category, Pooled(texts, reader.GetString()!));
        }

        return plurals;
    }

    /// <summary>
    /// The pool is shared across every entry and form of one catalogue, so equal texts anywhere in
    /// the file share one instance.
    /// </summary>
    private static string Pooled(Dictionary<string, string> pool, string text)
    {
        // One instance per DISTINCT text.
        if (pool.TryGetValue(text, out var shared))
        {
            return shared;
        }

        pool.Add(text, text);
        return text;
    }

    /// <summary>
    /// The one token check the runtime reader spells everywhere catalogue-shaped:
    /// every value read demands its shape, naming the entry that broke it.
    /// </summary>
    private static void ExpectToken(
        ref System.Text.Json.Utf8JsonReader reader,
        System.Text.Json.JsonTokenType expected,
        string what)
    {
        // Read comes first, so the check always looks at the next token, not the current one;
        // running out of input counts as a mismatch.
        if (!reader.Read() || reader.TokenType != expected)
        {
            throw new InvalidDataException($"A string catalog expected {expected} for {what}.");
        }
    }

    private static StringResource ReadEntry(JsonProperty entry)
    {
        var value = entry.Value;

        // The context is the register's first invalid-data case, so it is
        // checked before anything else about the entry.
        if (!value.TryGetProperty("context", out var context) ||
            context.GetString() is not { } contextText ||
            string.IsNullOrWhiteSpace(contextText))
        {
            throw new InvalidDataException(
                $"Resource '{entry.Name}' has no translator context. LOC-I18N-001 requires one on every string.");
        }

        // Unlike the runtime reader, a non-string, non-null source throws from GetString here
        // rather than being treated as absent.
        var source = value.TryGetProperty("source", out var sourceProperty) ? sourceProperty.GetString() : null;

        if (value.TryGetProperty("plurals", out var plurals))
        {
            var forms = new Dictionary<PluralCategory, string>();
            foreach (var form in plurals.EnumerateObject())
            {
                if (!Enum.TryParse<PluralCategory>(form.Name, ignoreCase: true, out var category) || category == PluralCategory.Cardinal)
                {
                    throw new InvalidDataException(
                        $"Resource '{entry.Name}' names plural category '{form.Name}', which is not a CLDR category.");
                }

                // A null form is refused with its own message; GetString on a non-string value
                // such as a number throws before this check.
                forms.Add(category, form.Value.GetString() ??
                    throw new InvalidDataException($"Resource '{entry.Name}' has a null '{form.Name}' form."));
            }

            return StringResource.Plural(forms, contextText, source);
        }

        // A 'text' whose value is JSON null counts as absent and falls through to the
        // neither-text-nor-plurals error.
        if (value.TryGetProperty("text", out var text) && text.GetString() is { } literal)
        {
            return StringResource.Plain(literal, contextText, source);
        }

        throw new InvalidDataException($"Resource '{entry.Name}' has neither 'text' nor 'plurals'.");
    }

    /// <summary>
    /// Lookup is ordinal on the key's Value; on a miss the resource is null and the call returns
    /// false rather than throwing.
    /// </summary>
    public bool TryGet(ResourceKey key, out StringResource? resource) =>
        _entries.TryGetValue(key.Value, out resource);
}
