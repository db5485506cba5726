using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// Reading what the owner pasted — the clipboard as a grid, and the text any one of its
/// cells holds as the <see cref="BulkEditValue"/> that column asks for: a number, a
/// money, a quantity, a percentage, a yes/no, a word chosen from a list.
/// <para>
/// Nothing is ever guessed: a cell that cannot be read is refused with a reason,
/// and nothing in this file is a write, so reading one never changes a
/// single product.
/// </para>
/// <para>
/// A money cell is always read in the business's currency: the business's
/// own currency words are stripped, and a cell spelling another currency is refused
/// rather than read as some other money.
/// </para>
/// <para>
/// What this file hands back is a value for a sheet cell (<see cref="BulkEditValue"/>),
/// never for the product on the server.
/// </para>
/// </summary>
[EditionFeature(Feature.BulkProductEditing)]
public static class BulkEditPaste
{
    /// <summary>The shown separator between the nested categories a pasted path names.</summary>
    private const string PathSeparator = "›";

    /// <summary>
    /// The largest magnitude a pasted money or quantity may hold: a number beyond it is
    /// treated as one that cannot be read.
    /// </summary>
    private static readonly decimal MaximumMagnitude = 999_999_999_999m;

    private static readonly string[] CurrencyWords = ["rs.", "rs"];
    private static readonly string[] Yes = ["yes", "y", "true", "t", "1", "on", "✓", "✔", "☑"];
    private static readonly string[] No = ["no", "n", "false", "f", "0", "off", "✗", "✘", "☐"];

    /// <summary>
    /// The rectangle of cells the clipboard holds — a spreadsheet copy any office
    /// software writes, where a tab separates cells and a line ends a row, and where a
    /// cell the copy wrapped carries its own tabs and line ends inside one pair of
    /// quotes, a quote inside one doubled: a flat tab-separated clipboard is exactly the
    /// case with nothing to unwrap.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> ParseClipboard(string text)
    {
        // A null or empty clipboard is no rows at all, not one row holding a single empty cell.
        if (string.IsNullOrEmpty(text))
        {
            return [];
        }

        List<IReadOnlyList<string>> lines = [];
        List<string> fields = [];
        StringBuilder field = new();
        bool quoted = false;
        // True while nothing has been added to the current field, so a quote opens a quoted cell
        // only as its first character. A quote later in a cell is kept as text.
        bool freshField = true;
        // Whether an unfinished row holds something worth keeping once the text ends. It is
        // cleared at a line end, so a copy ending in a newline adds no empty row after the last
        // one.
        bool pending = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // A doubled quote inside a quoted cell is one literal quote: "say ""hi"""
                    // reads as say "hi".
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        // Closing the quote does not end the cell. Characters up to the next tab
                        // or line end are still appended to it.
                        quoted = false;
                    }
                }
                else
                {
                    field.Append(c);
                }
                continue;
            }

            if (c == '"' && freshField)
            {
                quoted = true;
                freshField = false;
                pending = true;
            }
            else if (c == '\t')
            {
                fields.Add(field.ToString());
                field.Clear();
                freshField = true;
                pending = true;
            }
            else if (c == '\n' || (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n'))
            {
                if (c == '\r')
                {
                    // Skips the LF of a CRLF pair so the pair ends one row, not two.
                    i++;
                }
                fields.Add(field.ToString());
                field.Clear();
                lines.Add(fields);
                fields = [];
                freshField = true;
                pending = false;
            }
            else
            {
                field.Append(c);
                freshField = false;
                pending = true;
            }
        }

        // Keeps a last row that has no line end. "a\t" still yields ["a", ""] because the tab left
        // pending set, even though the final field is empty.
        if (pending || field.Length > 0 || fields.Count > 0)
        {
            fields.Add(field.ToString());
            lines.Add(fields);
        }

        return lines;
    }

    /// <summary>
    /// A value for <paramref name="column"/> from the words one cell holds — nothing
    /// saved, only a possibility.
    /// <para>
    /// A blank cell means none, for any column.
    /// </para>
    /// </summary>
    /// <param name="column">Which column the cell pastes into.</param>
    /// <param name="text">The cell's words, as the clipboard held them.</param>
    /// <param name="lookups">The answer a paste reads a name against.</param>
    /// <param name="unitDecimals">The catalogue's own limit on a sellable quantity.</param>
    /// <param name="currencyDecimals">The business currency's own limit on a money amount.</param>
    /// <param name="currency">
    /// The business currency a money column is read in: required for a
    /// money column, ignored for every other.
    /// </param>
    /// <param name="unit">
    /// The unit a quantity column is read in; when omitted, a base unit carrying
    /// <paramref name="unitDecimals"/>.
    /// </param>
    public static BulkEditParsed ParseValue(
        BulkEditColumnSpec column,
        string? text,
        BulkEditLookups lookups,
        int unitDecimals,
        int currencyDecimals,
        Currency? currency = null,
        TalroVia.Core.Quantities.Unit? unit = null)
    {
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(lookups);

        // A CR can survive at the end of the last cell when the copy ended in a lone CR, and it
        // must not reach the number or word readers.
        string raw = (text ?? string.Empty).TrimEnd('\r');

        // A pack's size and stock are read as whole counts — the configured decimal
        // places never apply to them.
        if (column.Key.Column is BulkEditColumn.PackSize or BulkEditColumn.PackStock)
        {
            return ParseWholeCount(raw);
        }

        // A product's kind reads the same words the kind menu carries; a word it does
        // not know is refused.
        if (column.Key.Column == BulkEditColumn.Kind)
        {
            return ParseKind(raw);
        }

        return column.Kind switch
        {
            BulkEditValueKind.Text => Read(BulkEditValue.OfText(raw)),
            BulkEditValueKind.Money => ParseMoney(
                raw,
                currency ?? throw new ArgumentNullException(nameof(currency), "A money column is read in the business currency (LOC-CUR-001)."),
                currencyDecimals),
            BulkEditValueKind.Quantity => ParseQuantity(raw, unit ?? TalroVia.Core.Quantities.Unit.CreateBase("unit", unitDecimals), unitDecimals),
            BulkEditValueKind.Percent => ParsePercent(raw),
            BulkEditValueKind.Flag => ParseFlag(raw),
            BulkEditValueKind.Reference => ParseReference(column.Key.Column, raw, lookups),
            BulkEditValueKind.Code => ParseUnit(raw, lookups),
            BulkEditValueKind.State => ParseState(raw),
            _ => throw new ArgumentOutOfRangeException(nameof(column), column.Kind, "Unknown bulk edit value kind."),
        };
    }

    /// <summary>
    /// The owner's product codes mapped to the products they name: codes
    /// the answer did not know are skipped; when the answer holds one product per
    /// remaining code, they are paired in order, and otherwise
    /// <paramref name="lookOne"/> is asked once per code.
    /// </summary>
    public static IReadOnlyDictionary<string, Guid> MapCodes(
        IReadOnlyList<string> codes,
        BulkEditSourceResult answer,
        Func<string, Guid?> lookOne)
    {
        ArgumentNullException.ThrowIfNull(codes);
        ArgumentNullException.ThrowIfNull(answer);
        ArgumentNullException.ThrowIfNull(lookOne);

        // Codes are compared ignoring case, both when skipping unknown codes and as keys of the
        // result.
        HashSet<string> unknown = new(answer.UnknownCodes, StringComparer.OrdinalIgnoreCase);
        string[] names = [.. codes.Where(code => !unknown.Contains(code))];
        Dictionary<string, Guid> mapped = new(StringComparer.OrdinalIgnoreCase);
        // Pairing by position assumes the answer lists one product per known code, in the order
        // the codes were given. A count mismatch falls back to asking code by code.
        if (answer.ProductUids.Count == names.Length)
        {
            for (int i = 0; i < names.Length; i++)
            {
                // A code repeated in the copy keeps the last product paired with it.
                mapped[names[i]] = answer.ProductUids[i];
            }

            return mapped;
        }

        foreach (string code in names)
        {
            if (lookOne(code) is { } uid)
            {
                mapped[code] = uid;
            }
        }

        return mapped;
    }

    /// <summary>
    /// How many of the copy's codes answer to something. Named for
    /// <see cref="OffersMatchByCode"/>'s test, so the count it stops at is readable there.
    /// </summary>
    public static int CountKnownCodes(IReadOnlyList<string> firstColumn, Func<string, Guid?> resolveCode)
    {
        ArgumentNullException.ThrowIfNull(firstColumn);
        ArgumentNullException.ThrowIfNull(resolveCode);

        int known = 0;
        foreach (string? cell in firstColumn)
        {
            // A null or whitespace cell is never passed to the resolver.
            string code = (cell ?? string.Empty).Trim();
            if (code.Length > 0 && resolveCode(code) is not null)
            {
                known++;
            }
        }

        return known;
    }

    /// <summary>
    /// Whether the copy's first column is the owner's product codes: at
    /// least two of its codes answer, and at least half of the cells that hold anything
    /// do, so a copy quoting one familiar code from a column that is otherwise its own
    /// codes is not the same column.
    /// </summary>
    public static bool OffersMatchByCode(IReadOnlyList<string> firstColumn, Func<string, Guid?> resolveCode)
    {
        ArgumentNullException.ThrowIfNull(firstColumn);
        ArgumentNullException.ThrowIfNull(resolveCode);

        int known = CountKnownCodes(firstColumn, resolveCode);
        int filled = firstColumn.Count(cell => !string.IsNullOrWhiteSpace(cell));
        // Example: 3 known codes among 6 filled cells passes (3 * 2 >= 6). A single known code
        // never passes, however few cells are filled.
        return known >= 2 && known * 2 >= filled;
    }

    private static BulkEditParsed Read(BulkEditValue value) => new(value, null);

    private static BulkEditParsed Refuse(BulkEditRefusalReason reason) => new(null, reason);

    private static BulkEditParsed ParseMoney(string raw, Currency currency, int decimals)
    {
        string text = raw.Trim();
        if (text.Length == 0)
        {
            return Read(BulkEditValue.OfMoney(null));
        }

        // The business's own currency words are stripped first. A cell naming another currency
        // keeps that word, so it fails as a number.
        if (!TryNumber(StripCurrency(text, currency), out decimal amount, currency) || Math.Abs(amount) > MaximumMagnitude)
        {
            return Refuse(BulkEditRefusalReason.NotANumber);
        }

        if (HasMoreDecimals(amount, decimals))
        {
            return Refuse(BulkEditRefusalReason.TooManyDecimals);
        }

        return Read(BulkEditValue.OfMoney(Money.FromDecimal(amount, currency)));
    }

    /// <summary>
    /// A pack's two counts as whole numbers: a grouped number
    /// (<c>1,250</c>) and a negative one are read like any other, a word is refused
    /// (<see cref="BulkEditRefusalReason.NotANumber"/>), and a number with decimal places
    /// is refused (<see cref="BulkEditRefusalReason.TooManyDecimals"/>) — never rounded
    /// down into a count the owner did not say.
    /// </summary>
    private static BulkEditParsed ParseWholeCount(string raw)
    {
        string text = raw.Trim();
        if (text.Length == 0)
        {
            return Read(BulkEditValue.OfQuantity(null));
        }

        if (!TryNumber(text, out decimal count, null) || Math.Abs(count) > MaximumMagnitude)
        {
            return Refuse(BulkEditRefusalReason.NotANumber);
        }

        // A scale of zero accepts only whole numbers: 12 is read, 12.5 is refused.
        if (HasMoreDecimals(count, 0))
        {
            return Refuse(BulkEditRefusalReason.TooManyDecimals);
        }

        return Read(BulkEditPackStock.ValueOfCount(decimal.ToInt64(count)));
    }

    private static BulkEditParsed ParseQuantity(string raw, TalroVia.Core.Quantities.Unit unit, int decimals)
    {
        string text = raw.Trim();
        if (text.Length == 0)
        {
            return Read(BulkEditValue.OfQuantity(null));
        }

        if (!TryNumber(text, out decimal amount, null) || Math.Abs(amount) > MaximumMagnitude)
        {
            return Refuse(BulkEditRefusalReason.NotANumber);
        }

        if (HasMoreDecimals(amount, decimals))
        {
            return Refuse(BulkEditRefusalReason.TooManyDecimals);
        }

        // The amount is stored in millionths. The magnitude cap of 999,999,999,999 gives at most
        // about 1e18 scaled units, which fits in a long. The conversion truncates any digits past
        // the sixth decimal place.
        return Read(BulkEditValue.OfQuantity(Quantity.FromScaledUnits(decimal.ToInt64(amount * Quantity.ScaleFactor), unit)));
    }

    private static BulkEditParsed ParsePercent(string raw)
    {
        string text = raw.Trim();
        if (text.Length == 0)
        {
            return Read(BulkEditValue.OfPercent(null));
        }

        // A trailing percent sign is optional, so "15%" and "15" both read as 15. The value is
        // kept as written, not divided by 100.
        string amount = text.EndsWith('%') ? text[..^1].Trim() : text;
        return TryNumber(amount, out decimal percent, null)
            ? Read(BulkEditValue.OfPercent(percent))
            : Refuse(BulkEditRefusalReason.NotANumber);
    }

    private static BulkEditParsed ParseFlag(string raw)
    {
        // The word lists are lower case, so matching ignores case: "YES" and "Off" are read.
        string word = raw.Trim().ToLowerInvariant();
        if (word.Length == 0)
        {
            // A blank cell yields a flag value with no flag set, which is the "none" every blank
            // cell means.
            return Read(new BulkEditValue { Kind = BulkEditValueKind.Flag });
        }

        if (Array.IndexOf(Yes, word) >= 0)
        {
            return Read(BulkEditValue.OfFlag(true));
        }

        // A word in neither list is refused with the same reason as a bad number.
        return Array.IndexOf(No, word) >= 0 ? Read(BulkEditValue.OfFlag(false)) : Refuse(BulkEditRefusalReason.NotANumber);
    }

    private static BulkEditParsed ParseState(string raw)
    {
        string text = raw.Trim();
        if (text.Length == 0)
        {
            return Read(new BulkEditValue { Kind = BulkEditValueKind.State });
        }

        if (string.Equals(text, "Active", StringComparison.OrdinalIgnoreCase))
        {
            return Read(BulkEditValue.OfState(ProductState.Active));
        }

        return string.Equals(text, "Archived", StringComparison.OrdinalIgnoreCase)
            ? Read(BulkEditValue.OfState(ProductState.Archived))
            : Refuse(BulkEditRefusalReason.UnknownReference);
    }

    private static BulkEditParsed ParseKind(string raw)
    {
        string text = raw.Trim();
        if (text.Length == 0)
        {
            return Read(BulkEditValue.OfCode(string.Empty));
        }

        return BulkEditKindRules.TypeOf(text) is { } type
            ? Read(BulkEditValue.OfCode(BulkEditKindRules.WordOf(type)))
            : Refuse(BulkEditRefusalReason.UnknownReference);
    }

    /// <summary>
    /// A unit code — or its display name, which is how the owner's spreadsheet names
    /// one. A name shared by two of the business's units refuses rather than choosing.
    /// </summary>
    private static BulkEditParsed ParseUnit(string raw, BulkEditLookups lookups)
    {
        string text = raw.Trim();
        if (text.Length == 0)
        {
            return Read(BulkEditValue.OfCode(string.Empty));
        }

        // A unit can match by its code or by its title, both compared ignoring case.
        BulkEditChoice[] matches = [.. lookups.Units.Where(choice =>
            string.Equals(choice.Code, text, StringComparison.OrdinalIgnoreCase)
            || string.Equals(choice.Title, text, StringComparison.OrdinalIgnoreCase))];
        // Codes are counted distinct, so one unit matching by both code and title still counts
        // once. Two units sharing a title refuse.
        return matches.Select(choice => choice.Code).Distinct(StringComparer.Ordinal).Count() == 1
            ? Read(BulkEditValue.OfCode(matches[0].Code))
            : Refuse(BulkEditRefusalReason.UnknownReference);
    }

    private static BulkEditParsed ParseReference(BulkEditColumn column, string raw, BulkEditLookups lookups)
    {
        string text = raw.Trim();
        if (text.Length == 0)
        {
            return Read(BulkEditValue.OfReference(null));
        }

        // Any other column has no choices, so every non-blank cell in it is refused.
        IReadOnlyList<BulkEditChoice> choices = column switch
        {
            BulkEditColumn.Category => lookups.Categories,
            BulkEditColumn.Brand => lookups.Brands,
            BulkEditColumn.TaxGroup => lookups.TaxGroups,
            BulkEditColumn.PreferredSupplier => lookups.Suppliers,
            _ => [],
        };

        bool isCategory = column == BulkEditColumn.Category;
        string wanted = isCategory ? NormalisePath(text) : text;
        // Both sides are normalised, so "Food > Snacks" matches a category titled "Food / Snacks".
        Guid?[] matches = [.. choices
            .Where(choice => string.Equals(
                isCategory ? NormalisePath(choice.Title) : choice.Title.Trim(),
                wanted,
                StringComparison.OrdinalIgnoreCase))
            .Select(choice => choice.Uid)
            .Distinct()];

        // A category may be named by its own name alone when exactly one category
        // carries it.
        if (matches.Length == 0 && isCategory && !wanted.Contains(PathSeparator, StringComparison.Ordinal))
        {
            // This fallback is used only for a plain name with no separator. It still refuses if
            // the name is the last segment of two different categories.
            matches = [.. choices
                .Where(choice => string.Equals(
                    LastSegment(NormalisePath(choice.Title)),
                    wanted,
                    StringComparison.OrdinalIgnoreCase))
                .Select(choice => choice.Uid)
                .Distinct()];
        }

        // The match must be exactly one and must carry a uid. A choice with a null uid refuses.
        return matches.Length == 1 && matches[0] is { } uid
            ? Read(BulkEditValue.OfReference(uid))
            : Refuse(BulkEditRefusalReason.UnknownReference);
    }

    /// <summary>
    /// A category path written joined the way its hierarchy names. Reading it gives
    /// back the same segments even when the sheet wrote a different separator.
    /// </summary>
    private static string NormalisePath(string path) =>
        string.Join(PathSeparator, path.Split('›', '>', '/').Select(segment => segment.Trim()));

    private static string LastSegment(string normalisedPath)
    {
        int cut = normalisedPath.LastIndexOf(PathSeparator, StringComparison.Ordinal);
        // The separator can be longer than one character, which is why its length is used here
        // rather than 1.
        return cut < 0 ? normalisedPath : normalisedPath[(cut + PathSeparator.Length)..];
    }

    /// <summary>
    /// <paramref name="text"/> without any one of the currency's words at either end —
    /// a copy from a spreadsheet brings its money's own currency symbol with it,
    /// and that symbol is never in the number.
    /// </summary>
    private static string StripCurrency(string text, Currency? currency)
    {
        string value = text.Trim();
        // The word lists are compared ignoring case, so lowering the code here only keeps the list
        // uniform.
        string[] words = currency is null ? CurrencyWords : [.. CurrencyWords, currency.Value.Code.ToLowerInvariant()];
        bool changed = true;
        // The loop repeats until nothing changes, so a word at each end is removed: "Rs. 1,200 rs"
        // becomes "1,200". "rs." is listed before "rs" so that the dot goes with it and "Rs.5"
        // does not leave ".5".
        while (changed)
        {
            changed = false;
            foreach (string word in words)
            {
                if (value.StartsWith(word, StringComparison.OrdinalIgnoreCase))
                {
                    value = value[word.Length..].TrimStart();
                    changed = true;
                }
                else if (value.EndsWith(word, StringComparison.OrdinalIgnoreCase))
                {
                    value = value[..^word.Length].TrimEnd();
                    changed = true;
                }
            }
        }

        return value;
    }

    /// <summary>
    /// A number as an office file writes it: an optional sign or accounting parentheses,
    /// currency words at either end, and commas grouping three-digit blocks, so
    /// a pasted "95,000" is 95000. <paramref name="currency"/> is the business's money,
    /// whose code is stripped as well, or <c>null</c> for the callers that
    /// read no currency at all.
    /// </summary>
    private static bool TryNumber(string text, out decimal value, Currency? currency = null)
    {
        value = 0;
        string trimmed = text.Trim();

        // Parentheses around a number mean a negative amount, the way a spreadsheet
        // shows money.
        bool negative = false;
        // The length must be more than 2, so "()" is not read as an empty negative number.
        if (trimmed.Length > 2 && trimmed[0] == '(' && trimmed[^1] == ')')
        {
            negative = true;
            trimmed = trimmed[1..^1].Trim();
        }

        // Currency is stripped inside the parentheses as well, so "(Rs. 500)" reads as -500.
        trimmed = StripCurrency(trimmed, currency);
        if (trimmed.StartsWith('-'))
        {
            // A minus sign flips the sign, so "(-5)" reads as 5.
            negative = !negative;
            trimmed = trimmed[1..].TrimStart();
        }
        else if (trimmed.StartsWith('+'))
        {
            trimmed = trimmed[1..].TrimStart();
        }

        // A currency word written after the sign, as in "-Rs. 500", is stripped as well.
        trimmed = StripCurrency(trimmed, currency);

        // Spaces are removed, so "1 200" reads as 1200 and "- 5" has already had its sign taken.
        trimmed = trimmed.Replace(" ", string.Empty, StringComparison.Ordinal);
        if (trimmed.Length == 0 || !HasValidGrouping(trimmed, out string plain))
        {
            return false;
        }

        // Only a decimal point is allowed here. Sign, grouping and currency have all been handled
        // above, and any other character fails.
        if (!decimal.TryParse(plain, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal parsed))
        {
            return false;
        }

        value = negative ? -parsed : parsed;
        return true;
    }

    /// <summary>
    /// The grouping commas of one pasted number, removed and checked: a comma only ever
    /// separates blocks of the whole part (7,000,000) and the last block is full length
    /// (999,999.50) — 95,00,00,000 never parses, which is the sureness that lets the
    /// comma be accepted at all — while a number without commas passes through
    /// unchanged.
    /// </summary>
    private static bool HasValidGrouping(string number, out string plain)
    {
        plain = number;
        if (!number.Contains(','))
        {
            return true;
        }

        int dot = number.IndexOf('.');
        string integer = dot < 0 ? number : number[..dot];
        string fraction = dot < 0 ? string.Empty : number[dot..];
        string[] blocks = integer.Split(',');
        // Every block must be non-empty digits, so ",100", "1,,000" and "1,2a0" are refused. A
        // comma after the decimal point is refused too.
        bool sound = blocks.Length >= 2
            && blocks.All(group => group.Length > 0 && group.All(char.IsAsciiDigit))
            && !fraction.Contains(',');
        bool lastFull = blocks[^1].Length == 3;
        bool wholeFull = blocks[1..].All(group => group.Length == 3);
        bool wholeTrailing = blocks[1..].All(group => group.Length == 2);

        // The last block must be full, and either every block after the first holds
        // three digits with a first block of one to three, or two digits with a first
        // block of one or two.
        if (!sound || !(lastFull && wholeFull && blocks[0].Length is >= 1 and <= 3
            || lastFull && wholeTrailing && blocks[0].Length is >= 1 and <= 2))
        {
            return false;
        }

        // Commas are removed and the fraction is kept with its point: "1,250.75" becomes
        // "1250.75".
        plain = string.Concat(string.Concat(blocks), fraction);
        return true;
    }

    /// <summary>
    /// Rounding toward zero alters only digits beyond the limit. For example, 1.255 with 2 places
    /// becomes 1.25, which differs from 1.255, so the cell is refused. A negative limit counts as
    /// 0.
    /// </summary>
    private static bool HasMoreDecimals(decimal amount, int decimals) =>
        decimal.Round(amount, Math.Max(decimals, 0), MidpointRounding.ToZero) != amount;
}
