namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Named <c>{0}</c>/<c>{name}</c> placeholders, validated before any display
/// string is produced. A string is only ever read
/// through this type; Presentation never normalises display punctuation after
/// runtime substitution.
/// </summary>
public static class NamedPlaceholders
{
    /// <summary>
    /// Substitutes <paramref name="arguments"/> into <paramref name="template"/>.
    /// A name the template does not use is ignored. A placeholder without a value
    /// fails with <see cref="FormatException"/>: a missing value would render as a
    /// blank in the middle of a user's sentence, which must never happen.
    /// </summary>
    public static string Format(string template, IReadOnlyDictionary<string, string> arguments)
    {
        // Both arguments are checked even when the template has no placeholders, so a null never
        // passes through unnoticed.
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(arguments);

        // This shortcut returns the template untouched only when it has no brace at all, so a '}}'
        // is still folded and a lone '}' still rejected by the loop below.
        if (template.IndexOf('{', StringComparison.Ordinal) < 0
            && template.IndexOf('}', StringComparison.Ordinal) < 0)
        {
            return template;
        }

        // The extra 16 characters leave room for substituted values longer than their placeholders
        // before the buffer has to grow.
        var output = new System.Text.StringBuilder(template.Length + 16);
        for (var index = 0; index < template.Length; index++)
        {
            var current = template[index];
            if (current == '{')
            {
                // "{{" is an escaped brace and emits a single '{'. For example, "a{{b" gives
                // "a{b".
                if (index + 1 < template.Length && template[index + 1] == '{')
                {
                    output.Append('{');
                    index++;
                    continue;
                }

                // The name runs to the first '}' after the '{', so "{a{b}" names "a{b" and a name
                // can never hold '}'.
                var close = template.IndexOf('}', index + 1);
                if (close < 0)
                {
                    throw new FormatException($"Unclosed placeholder in resource string: '{template}'.");
                }

                // "{}" gives an empty name, which resolves only if the dictionary holds an empty
                // key.
                var name = template[(index + 1)..close];
                if (!arguments.TryGetValue(name, out var value))
                {
                    throw new FormatException(
                        $"Resource string names placeholder '{{{name}}}', which was not supplied. A missing value would render as a blank, which LOC-I18N-008 forbids.");
                }

                output.Append(value);
                // The loop's increment steps past the closing '}', so scanning resumes after the
                // placeholder.
                index = close;
                continue;
            }

            if (current == '}')
            {
                if (index + 1 < template.Length && template[index + 1] == '}')
                {
                    output.Append('}');
                    index++;
                    continue;
                }

                // A lone '}' fails here rather than being copied, so "a}b" throws while "a}}b"
                // gives "a}b".
                throw new FormatException($"Unmatched '}}' in resource string: '{template}'.");
            }

            output.Append(current);
        }

        return output.ToString();
    }

    /// <summary>
    /// The literal form of a template: every <c>{{</c>/<c>}}</c> folded back to a single
    /// brace, no arguments. The placeholder-free counterpart of <see cref="Format"/> for a
    /// string known to hold no placeholders.
    /// </summary>
    public static string Unescape(string template)
    {
        ArgumentNullException.ThrowIfNull(template);
        // Here either kind of brace goes into the loop, unlike in Format, because "}}" needs
        // folding too.
        if (template.IndexOf('{', StringComparison.Ordinal) < 0
            && template.IndexOf('}', StringComparison.Ordinal) < 0)
        {
            return template;
        }

        var output = new System.Text.StringBuilder(template.Length);
        for (var index = 0; index < template.Length; index++)
        {
            var current = template[index];
            // Only doubled braces are folded. A single brace or a whole "{name}" is copied as it
            // stands, and "{{{" gives "{{".
            if ((current == '{' || current == '}')
                && index + 1 < template.Length && template[index + 1] == current)
            {
                output.Append(current);
                index++;
                continue;
            }

            output.Append(current);
        }

        return output.ToString();
    }

    /// <summary>
    /// The placeholder names present in <paramref name="template"/>, for startup
    /// validation against the shipped locale bundle.
    /// </summary>
    public static IReadOnlyList<string> NamesIn(string template)
    {
        ArgumentNullException.ThrowIfNull(template);

        var names = new List<string>();
        for (var index = 0; index < template.Length; index++)
        {
            if (template[index] != '{')
            {
                continue;
            }

            // An escaped "{{" is skipped as a pair, so "{{x}" holds no names.
            if (index + 1 < template.Length && template[index + 1] == '{')
            {
                index++;
                continue;
            }

            // Names end at the first '}', just as in Format, so both read a template the same way.
            // NamesIn never throws on a stray '}'.
            var close = template.IndexOf('}', index + 1);
            if (close < 0)
            {
                throw new FormatException($"Unclosed placeholder in resource string: '{template}'.");
            }

            var name = template[(index + 1)..close];
            // Duplicates are compared ordinally and dropped, so the list holds each name once, in
            // order of first use.
            if (!names.Contains(name, StringComparer.Ordinal))
            {
                names.Add(name);
            }

            index = close;
        }

        return names;
    }
}
