using System.Globalization;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// The worksheet's cell text: the machine form a checker sees it in, worked out at check time
/// rather than stored as typed.
/// </summary>
/// <remarks>
/// <para>
/// Amounts and quantities are read the way a bulk edit paste reads them — through
/// <see cref="BulkEditPaste.ParseValue"/>, so a grouped or symboled figure reads as the same
/// number as a plain one — and text that does not parse is left as typed.
/// </para>
/// <para>
/// Ticks are read against the worksheet's own yes and no vocabulary.
/// </para>
/// </remarks>
[EditionFeature(Feature.BulkCreate)]
public static class BulkCreateCellText
{
    // The texts a tick reads as yes and as no.
    private static readonly string[] Yes = ["yes", "y", "true", "t", "1", "on", "✓", "✔", "☑"];
    /// <summary>
    /// The two lists share no entry, so the order of the Yes and No tests never changes a result.
    /// </summary>
    private static readonly string[] No = ["no", "n", "false", "f", "0", "off", "✗", "✘", "☐"];

    // Shared immutables for the paste to read against: a money column and empty lookups.
    private static readonly BulkEditColumnSpec AmountSpec = new(
        new BulkEditColumnKey(BulkEditColumn.SalePrice),
        BulkEditColumnGroup.Prices, BulkEditValueKind.Money, true, false, false, null);
    /// <summary>
    /// Every cell kind is read as a sale price against empty lookups, so nothing here depends on
    /// the shop's lists or tax rates.
    /// </summary>
    private static readonly BulkEditLookups NoLists = new([], [], [], [], [], [], [], [], [],
        new Dictionary<string, Guid>(), new Dictionary<Guid, IReadOnlyList<TaxRate>>());

    /// <summary>
    /// The plain invariant form of an amount, rounded to at most four places with trailing
    /// zeros dropped.
    /// </summary>
    /// <param name="money">The amount to write.</param>
    public static string MachineAmount(Money money) =>
        money.ToDecimal().ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// The common machine form of a typed cell — an amount or quantity as <c>1234.5</c>, a
    /// percent as its number, a tick as yes or no — and, where the cell does not read, exactly
    /// what was typed, trimmed.
    /// </summary>
    /// <param name="kind">The cell's kind, which decides how its text reads.</param>
    /// <param name="raw">The visible text; blank normalises to an empty string.</param>
    /// <param name="currency">The currency a grouped or symboled figure reads under.</param>
    public static string Normalise(BulkCreateCellKind kind, string? raw, Currency currency)
    {
        // Trimming comes first, so text of only whitespace normalises to empty, the same as null.
        string text = (raw ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return string.Empty;
        }
        switch (kind)
        {
            case BulkCreateCellKind.Amount:
            case BulkCreateCellKind.Quantity:
            case BulkCreateCellKind.WholeNumber:
            {
                // Four places are given to this parse, matching the four-place form MachineAmount
                // writes back.
                BulkEditParsed? parsed = BulkEditPaste.ParseValue(
                    AmountSpec, text, NoLists, 4, 4, currency);
                // A figure that fails the parse comes back as typed, so a caller's own TryRead
                // then decides on it.
                return parsed is not null && parsed.Error is null && parsed.Value?.Money is { } money
                    ? MachineAmount(money)
                    : text;
            }
            case BulkCreateCellKind.Percent:
            {
                // Two places here, so a percent typed as 12.345 normalises to 12.35.
                return BulkEditTaxRate.TryRead(text, out decimal percent)
                    ? percent.ToString("0.##", CultureInfo.InvariantCulture)
                    : text;
            }
            case BulkCreateCellKind.Tick:
            {
                if (Array.Exists(Yes, each => string.Equals(each, text, StringComparison.OrdinalIgnoreCase)))
                {
                    return "yes";
                }
                // Text that is neither yes nor no comes back unchanged, never as an empty string.
                return Array.Exists(No,
                    each => string.Equals(each, text, StringComparison.OrdinalIgnoreCase)) ? "no" : text;
            }
            default:
                return text;
        }
    }

    /// <summary>Whether a typed tick reads as yes — tested, not normalised.</summary>
    public static bool IsYes(string? raw)
    {
        string text = (raw ?? string.Empty).Trim();
        return text.Length > 0
            && Array.Exists(Yes, each => string.Equals(each, text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether a normalised price cell leaves nothing to ask the price list — blank or 0
    /// reading alike.
    /// </summary>
    public static bool IsNoPrice(string normalisedPrice)
    {
        // A negative or otherwise unparsable price is not "no price"; only blank, whitespace or a
        // parsed zero count as none.
        return string.IsNullOrWhiteSpace(normalisedPrice)
            || (decimal.TryParse(normalisedPrice, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out decimal amount)
                && amount == 0m);
    }
}
