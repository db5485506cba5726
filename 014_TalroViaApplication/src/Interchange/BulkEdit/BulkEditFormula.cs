using System.Globalization;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>Whether one cell is a formula or a plain value, and what its braced references name.</summary>
[EditionFeature(Feature.BulkEditFormulas)]
public static partial class BulkEditFormula
{
    /// <summary>Longest Excel defined-name a formula can reference; longer ones can't exist.</summary>
    public const int NameLimit = 40;

    /// <summary>True when the cell holds a formula rather than a value — i.e. it can be braced.</summary>
    public static bool IsFormula(string text) => text is not null && text.Contains('{', StringComparison.Ordinal);

    /// <summary>
    /// The distinct column names the cell references. Duplicates count once. An unclosed brace, an empty
    /// name, a stray closing brace, a name too long for Excel, or a reference touching a figure or another
    /// brace makes the cell unreadable: null.
    /// </summary>
    public static IReadOnlyList<string>? Names(string? text)
    {
        var names = new List<string>();
        if (string.IsNullOrEmpty(text)) return names;

        var index = 0;
        while (index < text.Length)
        {
            var c = text[index];
            // Checked before the opener test. A close found here was never paired, because paired
            // closes are skipped by the jump past them.
            if (c == '}') return null; // a close with nothing open is a mistake, not a value

            if (c != '{') { index++; continue; }

            var close = text.IndexOf('}', index + 1);
            if (close < 0) return null;

            // Trimmed, so "{ price }" names the same column as "{price}".
            var name = text[(index + 1)..close].Trim();
            if (name.Length == 0 || name.Length > NameLimit || name.Contains('{', StringComparison.Ordinal)) return null;

            // A brace touching a figure — "{price}50", "5{tax}.0" — can never be a reference Excel resolves.
            if (index > 0 && IsDigitLike(text[index - 1]) || close + 1 < text.Length && IsDigitLike(text[close + 1]))
                return null;

            // Duplicates are matched by Key, so the first spelling seen is the one returned.
            if (!names.Exists(known => Key(known) == Key(name))) names.Add(name);
            index = close + 1;
        }
        return names;
    }

    /// <summary>
    /// The references in a cell, each coloured by whether it resolves, and the cell's first fault: an
    /// unreadable cell is reported before a column that doesn't exist.
    /// </summary>
    public static FormulaCheck Check(string? text, Func<string, bool> resolves)
    {
        ArgumentNullException.ThrowIfNull(resolves);
        if (string.IsNullOrEmpty(text) || !IsFormula(text)) return FormulaCheck.None;

        var spans = Spans(text, resolves);
        var names = Names(text);
        // Spans is built before the fault check, so an unreadable cell is still coloured reference
        // by reference.
        if (names is null || names.Count <= 0) return new FormulaCheck(spans, new FormulaFault(FormulaFaultKind.Unreadable, text));

        foreach (var name in names)
            if (!resolves(name)) return new FormulaCheck(spans, new FormulaFault(FormulaFaultKind.UnknownColumn, name));

        return new FormulaCheck(spans, null);
    }

    /// <summary>
    /// Spans a formula into its braced runs, validated against <paramref name="resolves"/>. <see cref="Names"/>
    /// says whether a whole <em>cell</em> is readable, but a mark can only be drawn on a <em>reference</em>.
    /// A stray close or an unclosed opener is a broken span; a closed reference is known when the column it
    /// names resolves and unknown otherwise.
    /// </summary>
    private static List<FormulaSpan> Spans(string text, Func<string, bool> resolves)
    {
        var spans = new List<FormulaSpan>();
        var index = 0;
        while (index < text.Length)
        {
            var c = text[index];
            // A stray close is marked on its own single character. Scanning then goes on, so later
            // references still get coloured.
            if (c == '}') { spans.Add(new FormulaSpan(index, 1, string.Empty, FormulaSpanKind.Broken)); index++; continue; }
            if (c != '{') { index++; continue; }

            var inner = index + 1;
            while (inner < text.Length && text[inner] != '{' && text[inner] != '}') inner++;

            // An opener that reaches the end of text or another opener first is Broken up to, but
            // not including, that next opener. Index stops there so the next opener is scanned as
            // a reference of its own.
            if (inner >= text.Length || text[inner] == '{')
            {
                spans.Add(new FormulaSpan(index, inner - index, string.Empty, FormulaSpanKind.Broken));
                index = inner;
                continue;
            }

            var name = text[(index + 1)..inner].Trim();
            // Empty or overlong names are marked Unknown rather than Broken, and resolves is never
            // called for them.
            var resolved = name.Length > 0 && name.Length <= NameLimit && resolves(name);
            spans.Add(new FormulaSpan(index, inner - index + 1, name, resolved ? FormulaSpanKind.Resolved : FormulaSpanKind.Unknown));
            index = inner + 1;
        }
        return spans;
    }

    /// <summary>
    /// Where the caret stands inside a braced reference being typed. The name already typed and the text a
    /// pick would substitute for it, so autocomplete can replace exactly what is there.
    /// </summary>
    public static FormulaTyping? Typing(string text, int caret)
    {
        // A caret at 0 can't follow a brace. A caret past the end is outside the text.
        if (string.IsNullOrEmpty(text) || caret < 1 || caret > text.Length) return null;

        // The reference being typed is the rightmost open brace with no close between it and the caret. A
        // brace that was closed earlier has already been finished; one that was never is the one in flight.
        var open = text.LastIndexOf('{', caret - 1);
        if (open < 0) return null;

        // Any character that can't be part of a name between the brace and the caret, a closing
        // brace included, means the caret is outside a reference.
        for (var i = open + 1; i < caret; i++)
            if (!IsNameCharacter(text[i])) return null;

        var end = caret;
        while (end < text.Length && IsNameCharacter(text[end])) end++;
        // Counts the name characters on both sides of the caret, so a name already over the limit
        // gets no suggestions.
        if (end - open - 1 > NameLimit) return null;

        var closed = end < text.Length && text[end] == '}';
        // For "{price} x" with caret 4: Start 1, Typed "pri", End 7 (past the close), Closed true.
        // A pick then replaces the brace as well as the name.
        return new FormulaTyping(open + 1, closed ? end + 1 : end, text[(open + 1)..caret], closed);
    }

    /// <summary>
    /// What autocomplete would recommend for a name the user has typed, best first. Matching compares the
    /// key of each name but returns the display text. An empty prefix recommends every column, which is
    /// what an opened brace should offer.
    /// </summary>
    public static IReadOnlyList<string> Suggest(string typed, IEnumerable<string> headings)
    {
        ArgumentNullException.ThrowIfNull(headings);

        var prefix = Key(typed ?? string.Empty);
        var startsWith = new List<string>();
        var contains = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var heading in headings)
        {
            var title = Key(heading);
            // Headings whose key is empty are never offered. A repeated key keeps only the first
            // heading's display text.
            if (title.Length == 0 || !seen.Add(title)) continue;

            if (prefix.Length == 0 || title.StartsWith(prefix, StringComparison.Ordinal)) startsWith.Add(heading);
            else if (title.Contains(prefix, StringComparison.Ordinal)) contains.Add(heading);
        }

        // Prefix matches come before substring matches, and each group keeps the order of the
        // headings.
        startsWith.AddRange(contains);
        return startsWith;
    }

    /// <summary>
    /// The key a reference and a column heading are matched by, as Excel matches defined names:
    /// case does not count, and a space, a hyphen and an underscore are one separator, so
    /// "{Sale price}", "{sale_price}" and "SALE-PRICE" share the key "sale_price".
    /// </summary>
    public static string Key(string name)
    {
        var builder = new System.Text.StringBuilder((name ?? string.Empty).Length);
        var separator = false;
        foreach (var c in (name ?? string.Empty).Trim())
        {
            if (c is ' ' or '-' or '_')
            {
                separator = builder.Length > 0;
                continue;
            }

            if (separator) builder.Append('_');
            separator = false;
            builder.Append(char.ToLowerInvariant(c));
        }
        return builder.ToString();
    }

    /// <summary>A character a defined name can be typed from, which is what tells a reference from real text after a brace.</summary>
    private static bool IsNameCharacter(char c) => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_';

    /// <summary>A figure, a separator inside one, or a brace.</summary>
    private static bool IsDigitLike(char c) => char.IsDigit(c) || c is ',' or '.' or '{' or '}';

    private static bool SpaceSplitsAFigure(string text, int index)
    {
        var before = index - 1;
        while (before >= 0 && char.IsWhiteSpace(text[before])) before--;

        var after = index + 1;
        while (after < text.Length && char.IsWhiteSpace(text[after])) after++;

        // In "1 000" the space at 1 has '1' before it and '0' after it, so it is kept. In "a + b"
        // nothing on either side is a figure, so it is dropped.
        return before >= 0 && after < text.Length && IsDigitLike(text[before]) && IsDigitLike(text[after]);
    }

    /// <summary>
    /// The formula with each <c>{Name}</c> replaced by its value as text, for writing to the clipboard. Null
    /// when the cell is unreadable or a reference won't resolve — the caller leaves the clipboard alone then.
    /// </summary>
    public static string? Fill(string text, Func<string, decimal?> valueOf, char decimalSeparator)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(valueOf);
        // Checks the whole cell before anything is written, so a malformed formula never yields
        // partial output.
        if (Names(text) is null) return null;

        var builder = new System.Text.StringBuilder(text.Length + 16);
        var index = 0;
        while (index < text.Length)
        {
            var c = text[index];

            // White space between two figures is kept, since it may separate digit groups — "1 000.5 + {tax}".
            // Elsewhere it is dropped.
            if (char.IsWhiteSpace(c))
            {
                if (SpaceSplitsAFigure(text, index)) builder.Append(c);
                index++;
                continue;
            }

            if (c != '{') { builder.Append(c); index++; continue; }

            // Names returned non-null above, so every opener has a matching close and this never
            // yields -1.
            var close = text.IndexOf('}', index + 1);
            var value = valueOf(text[(index + 1)..close].Trim());
            if (value is null) return null;

            // Invariant, so no digit grouping is written; the decimal point then becomes the requested separator.
            builder.Append(value.Value.ToString(CultureInfo.InvariantCulture).Replace('.', decimalSeparator));
            index = close + 1;
        }
        return builder.ToString();
    }
}

/// <summary>One run of braces in a formula, located and classified for the spreadsheet's highlighting.</summary>
[EditionFeature(Feature.BulkEditFormulas)]
public readonly record struct FormulaSpan(int Start, int Length, string Name, FormulaSpanKind Kind);

/// <summary>The single problem a formula can have: malformed is reported before a missing column.</summary>
[EditionFeature(Feature.BulkEditFormulas)]
public sealed record FormulaFault(FormulaFaultKind Kind, string Name);

/// <summary>What is known about one cell's references.</summary>
[EditionFeature(Feature.BulkEditFormulas)]
public sealed record FormulaCheck(IReadOnlyList<FormulaSpan> Spans, FormulaFault? Fault)
{
    /// <summary>No formula — nothing to colour and nothing to report.</summary>
    public static FormulaCheck None { get; } = new([], null);
}

/// <summary>The brace-reference a caret stands in, computed on the text as typed.</summary>
[EditionFeature(Feature.BulkEditFormulas)]
public readonly record struct FormulaTyping(int Start, int End, string Typed, bool Closed);
