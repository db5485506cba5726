using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>The pure arithmetic behind each bulk operation — no closures in the domain.</summary>
[EditionFeature(Feature.BulkEdit)]
public static class BulkEditOperations
{
    /// <summary>
    /// Apply a Money operation to one row; works from the effective row (live values where present).
    /// <paramref name="currency"/> is the page's currency — needed to Increase an amount on a row with
    /// no price yet; left null it is derived from the row or its siblings, so existing callers work.
    /// </summary>
    public static BulkMoneyResult ApplyMoney(
        BulkEditRow row,
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective,
        BulkEditColumnKey key,
        BulkMoneyRequest request,
        BulkEditLookups lookups,
        Currency? currency = null
    )
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(effective);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(lookups);

        var current = MoneyAt(effective, key);
        // A null currency parameter falls back to the first money found in the effective values,
        // then in the row's stored values; only when neither holds any money is the row skipped.
        if ((currency ?? CurrencyOf(row, effective)) is not { } cur)
            return new(null, false, false, true); // a canvas with no prices — Skip it

        // Both factors come from the one operand, so 12.5 gives 1.125 up and 0.875 down; an
        // operand above 100 makes the down factor negative, which the negative check below turns
        // into a skip.
        var up = 1 + request.Operand / 100m;
        var down = 1 - request.Operand / 100m;

        Money? worked = request.Operation switch
        {
            BulkMoneyOperation.SetTo => FromOperand(request.Operand, cur),
            BulkMoneyOperation.IncreasePercent => current?.Multiply(up, Core.Monetary.RoundingMode.AwayFromZero),
            BulkMoneyOperation.DecreasePercent => current?.Multiply(down, Core.Monetary.RoundingMode.AwayFromZero),
            BulkMoneyOperation.IncreaseAmount => current is { } increased
                ? increased + FromOperand(request.Operand, increased.Currency)
                : null,
            BulkMoneyOperation.DecreaseAmount => current is { } decreased
                ? decreased - FromOperand(request.Operand, decreased.Currency)
                : null,
            BulkMoneyOperation.MarkupOnCost => MoneyAt(
                    effective,
                    new(BulkEditColumn.Cost)
                )?.Multiply(up, Core.Monetary.RoundingMode.AwayFromZero),
            BulkMoneyOperation.MrpLessPercent => MrpCeiling
                .Positive(MoneyAt(effective, new(BulkEditColumn.Mrp)))
                ?.Multiply(down, Core.Monetary.RoundingMode.AwayFromZero),
            BulkMoneyOperation.CopyColumn => request.CopyFrom is { } from
                ? MoneyAt(effective, from)
                : null,
            BulkMoneyOperation.SuggestFromPiecePrice => SuggestedPackPrice(
                row,
                key,
                current,
                MoneyAt(effective, new(BulkEditColumn.SalePrice))
            ),
            _ => throw new ArgumentOutOfRangeException(
                nameof(request),
                request.Operation,
                "Unknown bulk money operation."
            ),
        };

        // Every operation that needs an existing price yields null on an empty cell, so this one
        // test covers both "nothing to work from" and "went below zero".
        if (worked is not { } prepared || prepared.IsNegative)
            // Nothing to work from, or the worked price came out negative — a Decrease past zero, a
            // MarkupOnCost whose cost is negative. A negative price is never typed into the cell or
            // staged for save.
            return new(null, false, false, Skipped: true);

        // Rounding happens before the MRP test, so the ceiling is checked against the price that
        // would actually be saved.
        var rounded = Round(prepared, request);

        // The MRP ceiling is enforced where the rule genuinely applies — a selling value. The cost and
        // the purchase-pack prices are not capped.
        if (key.Column is BulkEditColumn.SalePrice or BulkEditColumn.GroupPrice or BulkEditColumn.PackPrice)
        {
            var mrp = MrpCeiling.Positive(MoneyAt(effective, new(BulkEditColumn.Mrp)));
            if (mrp is { } ceiling)
            {
                // A pack price is tested in its own unit — the price of one box is not held to the
                // piece MRP — while the piece takes the MRP as it stands.
                var basisOf =
                    key.Column == BulkEditColumn.PackPrice
                        ? BulkEditPackPriceKey.FindIn(row.Facts.Packs, key) is { } basisPack
                            ? BulkEditPackPriceKey.Suggest(ceiling, basisPack.Factor)
                            : null
                        : ceiling;
                // A pack column whose pack is missing from the row, or whose MRP times factor
                // overflows, has no ceiling to test against and is skipped rather than saved
                // unchecked.
                if (basisOf is not { } basis)
                    return new(null, false, false, Skipped: true);

                var inclusive =
                    effective.TryGetValue(new(BulkEditColumn.PriceIncludesTax), out var inc)
                    && inc.Flag == true;

                var rates = BulkEditRules.RatesOf(effective, lookups);

                if (MrpCeiling.ExceedsAtSave(rounded, inclusive, rates, basis))
                {
                    // Outside HoldAtMrp the row keeps its current value and is reported as capped,
                    // leaving the cell unchanged.
                    if (request.Overflow != MrpOverflow.HoldAtMrp)
                        return new(current, false, true, false);

                    // HoldAtMrp replaces the worked price with the highest price that still fits
                    // under the basis, which is the pack-scaled MRP for a pack column.
                    return new(
                        HighestPriceWithin(basis, inclusive, rates),
                        HeldAtMrp: true,
                        LeftUnchanged: false,
                        Skipped: false
                    );
                }
            }
        }

        return new(rounded, false, false, false);
    }

    /// <summary>
    /// The highest price whose final sell price, with the given tax rates added, stays within the MRP.
    /// A tax-inclusive price, or one with no rates, is the MRP itself.
    /// </summary>
    public static Money HighestPriceWithin(
        Money mrp,
        bool priceIsTaxInclusive,
        IReadOnlyList<TaxRate> rates
    )
    {
        ArgumentNullException.ThrowIfNull(rates);
        if (priceIsTaxInclusive || rates.Count == 0)
            return mrp;

        var currency = mrp.Currency;
        // The smallest sellable unit: one minor unit for most codes, a whole unit for a zero-decimal code.
        var unit = currency.SmallestUnit();

        // One plus the sum of the rates, as fractions of their fixed scale.
        decimal raise = 1;
        foreach (var rate in rates)
            raise += rate.ScaledRate / TaxRate.ScaleFactor;

        // A closed-form first guess: MRP divided by one plus the rates, floored to the smallest
        // unit. For example, 118.00 at 18% gives 100.00. The loops below only correct the drift
        // that per-rate rounding inside ExceedsAtSave can cause.
        var lo = raise > 0 ? decimal.Floor(mrp.ToDecimal() / raise / unit) * unit : mrp.ToDecimal();
        // Rates that sum below -100% make raise zero or negative; the guess then falls back to the
        // MRP itself.
        var hi = Math.Min(lo, mrp.ToDecimal()); // never start above the MRP itself

        // Step down while the price still exceeds the MRP; at most a hundred steps.
        for (
            var shed = 0;
            shed < 100 && hi > 0 && MrpCeiling.ExceedsAtSave(Money.FromDecimal(hi, currency), false, rates, mrp);
            shed++
        )
            hi -= unit;

        // Step up one unit at a time while the next price still stays within the MRP; at most a
        // hundred steps.
        for (
            var create = 0;
            create < 100 && hi + unit <= mrp.ToDecimal()
            && !MrpCeiling.ExceedsAtSave(Money.FromDecimal(hi + unit, currency), false, rates, mrp);
            hi += unit, create++
        )
        { }

        // Stepping down can pass zero when even the smallest unit exceeds the ceiling, so the
        // result is clamped to zero.
        return Money.FromDecimal(Math.Max(hi, 0), currency);
    }

    /// <summary>
    /// Apply a text operation. Returns the new text, or null when it would not change anything — the
    /// caller skips it.
    /// </summary>
    public static string? ApplyText(string? current, BulkTextRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var held = current ?? string.Empty;

        string? next = request.Operation switch
        {
            BulkTextOperation.SetTo => request.Text ?? string.Empty,
            BulkTextOperation.AddToStart => string.IsNullOrEmpty(request.Text)
                ? null
                : request.Text + held,
            BulkTextOperation.AddToEnd => string.IsNullOrEmpty(request.Text) ? null : held + request.Text,
            BulkTextOperation.CapitalLetters => WordCapitalisation.Apply(held),
            BulkTextOperation.FindAndReplace => Replace(held, request),
            BulkTextOperation.AssignBarcodes => null, // assigned apart, not as text
            _ => throw new ArgumentOutOfRangeException(nameof(request), request.Operation, "Unknown bulk text operation."),
        };

        // Ordinal comparison treats a case-only change as a real change, so CapitalLetters on
        // "abc" returns "Abc" and not null.
        return next is not null && !string.Equals(next, held, StringComparison.Ordinal) ? next : null;
    }

    /// <summary>
    /// Fill the chosen rows in order — Excel's "Fill Series" across a selection. The rows ARE the
    /// series: value N lands on the n-th chosen row, wrapping back to the first when the series runs
    /// out, so four prices over six rows fill all six with the first two prices twice.
    /// </summary>
    public static IReadOnlyList<BulkEditValue> Fill(
        IReadOnlyList<BulkEditValue> source,
        int targetCount
    )
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(targetCount);

        // With an empty source there is nothing to cycle; the result is empty whatever targetCount
        // is, and the modulo below is never reached with a zero divisor.
        if (source.Count == 0)
            return Array.Empty<BulkEditValue>();

        var filled = new BulkEditValue[targetCount];
        for (var i = 0; i < targetCount; i++)
            filled[i] = source[i % source.Count];
        return filled;
    }

    private static string? Replace(string held, BulkTextRequest request)
    {
        var needle = request.Text ?? string.Empty;
        if (needle.Length == 0 || held.Length == 0)
            return null;

        var with = request.Replacement ?? string.Empty;
        var comparison = request.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        var result = new System.Text.StringBuilder(held.Length);
        var at = 0;
        var changed = false;

        // Matches never overlap: the search resumes after each match, so "aa" in "aaa" is replaced
        // once.
        while (at <= held.Length - needle.Length)
        {
            var found = held.IndexOf(needle, at, comparison);
            if (found < 0)
                break;

            // WholeWord only accepts a match bounded by the string edge or a character that is
            // neither letter nor digit, so "cat" inside "cats" or "cat2" is left as it was.
            if (
                !request.WholeWord
                || (
                    (found == 0 || !char.IsLetterOrDigit(held[found - 1]))
                    && (
                        found + needle.Length == held.Length
                        || !char.IsLetterOrDigit(held[found + needle.Length])
                    )
                )
            )
            {
                result.Append(held, at, found - at).Append(with);
                changed = true;
            }
            else
                result.Append(held, at, found - at + needle.Length);

            at = found + needle.Length;
        }

        if (!changed)
            return null;
        // The tail after the last match is appended only when something changed; otherwise null is
        // returned and the caller skips the row.
        result.Append(held, at, held.Length - at);
        return result.ToString();
    }

    /// <summary>
    /// Suggest a pack row's price from the piece price: the piece's sell price multiplied by the pack's
    /// factor. Null when the column is not a pack price, the row already has a pack price, the piece
    /// has no positive price yet, or the pack is not found among the row's packs.
    /// </summary>
    private static Money? SuggestedPackPrice(
        BulkEditRow row,
        BulkEditColumnKey key,
        Money? current,
        Money? piece
    )
    {
        // This only suggests for an empty pack cell; an existing pack price, even zero, is never
        // overwritten. A zero or absent piece price gives no suggestion.
        if (key.Column != BulkEditColumn.PackPrice || current is not null || piece is not { ScaledUnits: > 0 })
            return null;

        if (BulkEditPackPriceKey.FindIn(row.Facts.Packs, key) is not { } pack)
            return null;

        return BulkEditPackPriceKey.Suggest(piece.Value, pack.Factor);
    }

    /// <summary>
    /// Round a worked amount under the request's rounding. With no rounding chosen, the amount is
    /// rounded to its currency's own minor unit.
    /// </summary>
    private static Money Round(Money worked, BulkMoneyRequest request)
    {
        if (request.Rounding is BulkPriceRounding.None)
        {
            // Half away from zero, to the currency's own minor unit, so a percentage worked out on a
            // price keeps its pennies.
            var places = worked.Currency.DecimalPlaces;
            // Money.FromDecimal receives a value already rounded to the currency's places, so no
            // further scaling happens here.
            return Money.FromDecimal(
                decimal.Round(worked.ToDecimal(), places, MidpointRounding.AwayFromZero),
                worked.Currency
            );
        }
        return worked.RoundForBulkPrice(request.Rounding, request.Direction, RoundingMode.AwayFromZero);
    }

    private static Money FromOperand(decimal operand, Currency currency) =>
        Money.FromDecimal(decimal.Round(operand, 4, MidpointRounding.AwayFromZero), currency);

    private static Money? MoneyAt(
        IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective,
        BulkEditColumnKey key
    ) => effective.TryGetValue(key, out var value) ? value.Money : null;

    private static Currency? CurrencyOf(BulkEditRow row, IReadOnlyDictionary<BulkEditColumnKey, BulkEditValue> effective)
    {
        // Effective values are checked before stored ones, so a live edit's currency wins over the
        // saved row's.
        foreach (var value in effective.Values)
            if (value.Money is { } money)
                return money.Currency;
        foreach (var value in row.Values.Values)
            if (value.Money is { } money)
                return money.Currency;
        return null;
    }
}
