namespace TalroVia.Domain.Payments;

/// <summary>
/// Encoding of a tender's required values into the single reference string a
/// payment row carries.
///
/// One string rather than one schema column per value, because the field set is
/// the method's and a cheque needs different values from a card receipt - a
/// column per value would either be thirty nullable columns or the wrong thirty.
/// What is lost is only queryability of a <em>typed</em> value, and nothing
/// wants that: these are human-read, unit-printed, and compared once.
///
/// Pairs are in the method's field order rather than the order the cashier
/// typed, so two tenders of the same shape produce the same string - which is
/// what makes a reference comparable across operators and revisions.
/// </summary>
public static class PaymentReference
{
    /// <summary>
    /// All three characters are escaped inside codes and values, so any of them may appear in a
    /// field value and still decode back to the same text.
    /// </summary>
    private const char PairSeparator = ';';
    private const char ValueSeparator = '=';
    private const char Escape = '\\';

    /// <summary>
    /// Encode the values of a method's fields into its reference.
    ///
    /// Blank or absent values are omitted, so an optional field a cashier left
    /// out does not appear as an empty pair - and a method with no values at
    /// all encodes to the empty string, not to its separators.
    /// </summary>
    public static string Encode(
        IReadOnlyList<PaymentReferenceField> fields,
        IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(values);

        var encoded = new System.Text.StringBuilder();

        // The sort is stable, so fields with equal Order keep their list order and the string
        // stays repeatable for the same field list.
        foreach (var field in fields.OrderBy(static field => field.Order))
        {
            // An empty string is omitted, but a whitespace-only value is still encoded;
            // FirstMissing trims, so such a value can be written here yet reported as missing.
            if (!values.TryGetValue(field.Code, out var value) || value.Length == 0)
            {
                continue;
            }

            // The separator goes only between pairs, so one value encodes as "CODE=v" with no
            // leading or trailing ';'.
            if (encoded.Length > 0)
            {
                encoded.Append(PairSeparator);
            }

            Append(encoded, field.Code);
            encoded.Append(ValueSeparator);
            Append(encoded, value);
        }

        return encoded.ToString();
    }

    /// <summary>
    /// The encoded values back to a field-code keyed map - for reprinting a
    /// slip and for reconciliation, which both need values, not the string.
    ///
    /// Tolerant by design: a reference written under an older set of fields
    /// still decodes, because a history that cannot be read back is not a
    /// history.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Decode(string? reference)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        if (string.IsNullOrEmpty(reference))
        {
            return values;
        }

        // Splitting on ';' first keeps escapes in place, so an escaped '=' inside a pair is still
        // treated as text when the pair is split again.
        foreach (var pair in Split(reference, PairSeparator))
        {
            var parts = Split(pair, ValueSeparator);
            // Skips a pair with no '=', more than one unescaped '=', or an empty code rather than
            // throwing; a pair like "A=" still decodes to an empty value.
            if (parts.Count != 2 || parts[0].Length == 0)
            {
                continue;
            }

            // A code repeated in the string keeps its last value, because the indexer overwrites.
            values[Unescape(parts[0])] = Unescape(parts[1]);
        }

        return values;
    }

    /// <summary>
    /// The first required field with no value, or <c>null</c> when every
    /// required field is filled.
    ///
    /// Returns the field rather than a boolean because the caller's next
    /// action is to put the cashier's focus <em>on</em> it - naming which one
    /// is the actual work.
    ///
    /// Optional fields are never missing: a cheque's status or note is left
    /// blank most days, and completing cannot depend on them.
    /// </summary>
    public static PaymentReferenceField? FirstMissing(
        PaymentMethod method,
        IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentNullException.ThrowIfNull(values);

        // A method whose behaviour does not require a reference never blocks the tender, even if
        // it has fields marked required.
        if (!method.Behaviour.RequiresReference)
        {
            return null;
        }

        return method.ReferenceFields
            .Where(static field => field.IsRequired)
            .OrderBy(static field => field.Order)
            .FirstOrDefault(field =>
                !values.TryGetValue(field.Code, out var value) ||
                value.Trim().Length == 0);
    }

    private static void Append(System.Text.StringBuilder encoded, string value)
    {
        foreach (var character in value)
        {
            // A value that could forge a nested pair must not be able to, or a
            // method with fields "A;B=C" could be written to decode as two
            // fields.
            if (character is PairSeparator or ValueSeparator or Escape)
            {
                encoded.Append(Escape);
            }
            encoded.Append(character);
        }
    }

    /// <summary>
    /// Split on the separator, passing an escaped character through whole.
    /// </summary>
    private static List<string> Split(string value, char separator)
    {
        var parts = new List<string>();
        var current = new System.Text.StringBuilder();

        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];

            // The escaped character is kept with its backslash so the caller can still tell it
            // from a real separator; Unescape removes the backslash later. A lone '\' at the very
            // end is copied as an ordinary character.
            if (character == Escape && index + 1 < value.Length)
            {
                current.Append(character).Append(value[index + 1]);
                index++;
                continue;
            }

            if (character == separator)
            {
                parts.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(character);
        }

        // The trailing part is always added, so a string with n unescaped separators always yields
        // n + 1 parts: "a;" gives "a" and "".
        parts.Add(current.ToString());
        return parts;
    }

    private static string Unescape(string value)
    {
        // Fast path: with no backslash present, the input is returned without building a new
        // string.
        if (!value.Contains(Escape, StringComparison.Ordinal))
        {
            return value;
        }

        var result = new System.Text.StringBuilder(value.Length);

        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] == Escape && index + 1 < value.Length)
            {
                result.Append(value[index + 1]);
                index++;
                continue;
            }

            // A trailing unpaired backslash is dropped rather than kept, so "ab\" unescapes to
            // "ab".
            if (value[index] != Escape)
            {
                result.Append(value[index]);
            }
        }

        return result.ToString();
    }
}
