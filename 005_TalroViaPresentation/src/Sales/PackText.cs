using System.Globalization;
using TalroVia.Application.Sales;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// The honest spelling of a pack line — the sentences the cashier reads.
///
/// <para>Every sentence here has the same shape: the count, then the pack, then the price,
/// then what the price is for.</para>
///
/// <para>All of it ids-first — a finished localisation is a data change.</para>
/// </summary>
public sealed class PackText
{
    /// <summary>
    /// Reads every sentence's wording by resource key, so a changed or finished translation needs
    /// no code change.
    /// </summary>
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    /// <summary>
    /// Looks a unit up by its code; null means the catalogue does not know the code, and every
    /// method then falls back to speaking the raw code.
    /// </summary>
    private readonly Func<string, SellingUnit?> units;

    public PackText(ILocaliser localiser, IValueFormatter formatter, Func<string, SellingUnit?> units)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(units);
        this.localiser = localiser;
        this.formatter = formatter;
        this.units = units;
    }

    /// <summary>
    /// A unit's name for a pill: its name, else its abbreviation, else the code.
    /// </summary>
    public string PillName(string code)
    {
        SellingUnit? unit = units(code);
        // A unit whose name and abbreviation are both empty falls through to the code, so a pill
        // is never blank.
        if (unit is { Name.Length: > 0 }) return unit.Value.Name;
        if (unit is { Abbreviation.Length: > 0 }) return unit.Value.Abbreviation;
        return code;
    }

    /// <summary>
    /// A unit's words in number-agreement.
    ///
    /// <para>A device unit's name (else abbreviation, else code) is lower-cased and, for
    /// more than one, pluralised by the catalogue's plural rule. Any other unit speaks its
    /// abbreviation, pluralised for more than one, else its name, else the code.</para>
    /// </summary>
    public string Words(string code, bool one)
    {
        SellingUnit? unit = units(code);
        if (unit is not { } found) return code;

        // Device units read as nouns ("2 phones") and go through the sibilant rule below; other
        // units keep their abbreviation and use UnitPlural instead.
        if (found.Class == UnitClass.Countable)
        {
            string name = found.Name.Length > 0 ? found.Name
                        : found.Abbreviation.Length > 0 ? found.Abbreviation
                        : code;
            // Lower-cased so a name reads the same mid-sentence.
            string lower = name.ToLower(CultureInfo.CurrentCulture);
            return one ? lower : Plural(lower);
        }

        // An abbreviation is pluralised only for more than one, but a name found in its place is
        // never pluralised.
        if (found.Abbreviation.Length > 0) return one ? found.Abbreviation : UnitPlural.Of(found.Abbreviation);
        if (found.Name.Length > 0) return found.Name;
        return code;
    }

    /// <summary>
    /// "500 sheets @ 1.776" — one pack's share of the price, under its name.
    /// </summary>
    public string Subline(CartLinePack pack, Money unitPrice, RoundingMode mode)
    {
        ArgumentNullException.ThrowIfNull(pack);
        string unit = pack.OwnUnit.Code;
        // One pack's share is the line's unit price divided by how many units the pack holds,
        // rounded by the caller's mode. For example, 888 divided by 500 gives 1.776.
        Money share = unitPrice.Divide(pack.Factor, mode);
        Dictionary<string, string> tokens = new(StringComparer.Ordinal)
        {
            ["count"] = formatter.Count(pack.Factor),
            ["units"] = Words(unit, pack.Factor == 1),
            ["price"] = formatter.AmountPlain(share),
            ["unit"] = Words(unit, true),
        };
        return localiser.Text(SalesEntryStringKeys.PacksSubline, tokens);
    }

    /// <summary>What the pack needs, and what is in stock when that is known.</summary>
    public string Note(CartLinePack pack)
    {
        ArgumentNullException.ThrowIfNull(pack);
        string need = Said(pack.StockNeed, pack.OwnUnit);
        // Stock that is not known gives the shorter sentence with no "in stock" figure, not a
        // figure of zero.
        if (pack.Available is not { } available)
            return localiser.Text(SalesEntryStringKeys.PacksNote, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["need"] = need,
            });

        return localiser.Text(SalesEntryStringKeys.PacksNoteInStock, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["need"] = need,
            ["available"] = Figure(available, pack.OwnUnit),
        });
    }

    /// <summary>
    /// The block under a short pack line: the chosen amount versus the limit. Empty when on stock.
    /// </summary>
    public string ShortBlock(CartLinePack pack, Quantity packs, bool pastStockAllowed)
    {
        ArgumentNullException.ThrowIfNull(pack);
        // Nothing is said unless the stock is known and the pack is short, so callers can append
        // the result unconditionally.
        if (pack.Available is not { } available || !pack.IsShort) return string.Empty;
        // The plural form follows the chosen number of packs, not the stock need spoken inside the
        // same sentence.
        string chosen = localiser.Plural(SalesEntryStringKeys.PacksShortNeed, CountOf(packs), new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["packs"] = formatter.QuantityPlain(packs) + " "
                + Words(pack.UnitCode, packs.ToDecimal() == 1m),
            ["need"] = Said(pack.StockNeed, pack.OwnUnit),
        });

        // AvailableBreakdown may be null; the breakdown is then left empty.
        PackBreakdownResult? breakdown = pack.AvailableBreakdown;
        string breakdownText = breakdown is null ? string.Empty
            : PackBreakdownText.SentenceForm(breakdown, Words, formatter);
        Dictionary<string, string> figures = new(StringComparer.Ordinal)
        {
            ["available"] = Figure(available, pack.OwnUnit),
            ["breakdown"] = breakdownText,
        };

        // One sentence, with the breakdown inside it when there is one.
        string current = localiser.Plural(
            breakdownText.Length > 0 ? SalesEntryStringKeys.PacksShortStockLevels
                                     : SalesEntryStringKeys.PacksShortStock,
            CountOf(available, pack.OwnUnit), figures);
        // The balance clause appears only when selling past stock is allowed; otherwise the
        // sentence stops at what is available.
        if (!pastStockAllowed) return chosen + " " + current;

        // This balance can be negative. For example, 300 available minus a need of 500 is spoken
        // as -200.
        string balance = Said(available - pack.StockNeed, pack.OwnUnit);
        return chosen + " " + current + " "
            + localiser.Text(SalesEntryStringKeys.PacksShortClause, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["balance"] = balance,
            });
    }

    /// <summary>The register's backstop when the dialog's gate was bypassed: says what is on the shelf.</summary>
    public string Refusal(Quantity required, Quantity available, PackBreakdownResult breakdown)
    {
        ArgumentNullException.ThrowIfNull(breakdown);
        // Spoken in the remainder's unit when one is specified, else in the available quantity's.
        Unit unit = breakdown.Remainder.IsSpecified ? breakdown.Remainder.Unit : available.Unit;
        Dictionary<string, string> tokens = new(StringComparer.Ordinal)
        {
            ["need"] = Said(required, unit),
            ["available"] = Figure(available, unit),
            ["breakdown"] = PackBreakdownText.SentenceForm(breakdown, Words, formatter),
        };
        return localiser.Text(SalesEntryStringKeys.PacksRefusedStock, tokens);
    }

    /// <summary>
    /// The cart-line text for pack approval: the pending quantity (with its contents when
    /// they read in another unit) and what is available with its breakdown.
    /// </summary>
    public (string Line1, string Line2) Approval(
        Quantity pending, Quantity? available, PackBreakdownResult? breakdown)
    {
        // Spoken in the remainder's unit when one is specified, else in the pending quantity's.
        Unit unit = breakdown is { Remainder.IsSpecified: true } ? breakdown.Remainder.Unit : pending.Unit;
        string line1 = Said(pending, pending.Unit);
        // The contents are added only when the two units differ and the conversion is exact;
        // otherwise line 1 stays as the bare pack quantity.
        if (!pending.Unit.Equals(unit) && TryInUnit(pending, unit, out Quantity inUnit))
            line1 = localiser.Text(SalesEntryStringKeys.PacksApprovalQuantity,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["pack"] = line1,
                    ["contents"] = Said(inUnit, unit),
                });
        // Unknown availability leaves the second line empty rather than claiming zero.
        string line2 = available is { } have
            ? localiser.Text(SalesEntryStringKeys.PacksApprovalAvailable, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["available"] = Said(have, unit),
                ["breakdown"] = breakdown is null ? string.Empty
                    : PackBreakdownText.SentenceForm(breakdown, Words, formatter),
            })
            : string.Empty;
        return (line1, line2);
    }

    /// <summary>What the quantity box is saying right now.</summary>
    public string QuantityLabel(string code)
        => localiser.Text(SalesEntryStringKeys.PacksQuantityLabel, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["unit"] = Words(code, false),
        });

    // English's rule: names ending in s, x, z, ch or sh take the sibilant plural.
    private string Plural(string name)
    {
        // The char checks use ordinal comparison; only "ch" and "sh" need a string comparison.
        bool sibilant = name.EndsWith('s') || name.EndsWith('x') || name.EndsWith('z')
            || name.EndsWith("ch", StringComparison.Ordinal) || name.EndsWith("sh", StringComparison.Ordinal);
        return localiser.Text(
            sibilant ? ProductsPageStringKeys.PluralSibilant : ProductsPageStringKeys.PluralRegular,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["unit"] = name });
    }

    /// <summary>"500 sheets" — the amount and the unit, plainly, in the unit a reader of the dialog means.</summary>
    private string Said(Quantity quantity, Unit preferred)
    {
        // A quantity that cannot be stated exactly in the preferred unit is spoken in its own unit
        // instead of being rounded.
        Quantity shown = TryInUnit(quantity, preferred, out Quantity converted) ? converted : quantity;
        return formatter.QuantityPlain(shown) + " " + Words(shown.Unit.Code, shown.ToDecimal() == 1m);
    }

    /// <summary>A stock figure in its own unit.</summary>
    public string StockFigure(Quantity held) => Figure(held, held.Unit);

    /// <summary>
    /// How much there is, the way stock is counted out — units carry their own words; a
    /// device unit's count is just the number.
    /// </summary>
    private string Figure(Quantity quantity, Unit preferred)
    {
        Quantity shown = TryInUnit(quantity, preferred, out Quantity converted) ? converted : quantity;
        SellingUnit? unit = units(shown.Unit.Code);
        // A device count is shown as the bare number, because the sentence around it already names
        // the device.
        if (unit is { Class: UnitClass.Countable }) return formatter.QuantityPlain(shown);
        return formatter.QuantityPlain(shown) + " " + Words(shown.Unit.Code, shown.ToDecimal() == 1m);
    }

    /// <summary>1 takes no "s"; everything else does.</summary>
    private static int CountOf(Quantity quantity)
        => quantity.ToDecimal() == 1m ? 1 : 2;

    /// <summary>
    /// The plural count is taken from the figure as it is shown, so the count and the displayed
    /// number always agree.
    /// </summary>
    private static int CountOf(Quantity quantity, Unit preferred)
        => TryInUnit(quantity, preferred, out Quantity converted) ? CountOf(converted) : CountOf(quantity);

    // Converts only when the quantity is exactly representable in the target unit.
    private static bool TryInUnit(Quantity quantity, Unit target, out Quantity result)
    {
        result = default;
        // The same unit always succeeds and returns the quantity unchanged.
        if (quantity.Unit.Equals(target)) return ((result = quantity) is var _) || true;
        // Units that do not share a base, or a target with a factor below 1, cannot be converted.
        // This also keeps the divisor below from being zero.
        if (!quantity.Unit.SharesBaseWith(target) || target.FactorToBase < 1) return false;

        long scaled;
        try {
            // Converting to the base unit can overflow a long; that case reports "not convertible"
            // instead of throwing.
            scaled = quantity.ToBase().ScaledUnits;
        } catch (OverflowException) {
            return false;
        }
        long step = target.FactorToBase;
        // The base amount must divide evenly by the target's step, or the result would be a
        // fraction of the target unit.
        if (scaled % step != 0) return false;
        long units = scaled / step;
        long wand = 1;
        // Scaled units carry six decimal places. This loop builds 10^(6 - DecimalPlaces), so a
        // target with 2 places needs the count to be a multiple of 10,000; a target with 6 or more
        // places needs no check.
        for (int place = target.DecimalPlaces; place < 6; place++)
            wand *= 10;
        if (units % wand != 0) return false;
        result = Quantity.FromScaledUnits(units, target);
        return true;
    }
}
