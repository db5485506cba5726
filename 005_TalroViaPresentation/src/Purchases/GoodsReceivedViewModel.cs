using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Procurement;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

/// <summary>A saved batch of a product, for the expiry choice when stock is leaving.</summary>
/// <param name="BatchUid">The batch.</param>
/// <param name="Label">What shows in the box.</param>
public sealed record LotChoice(Guid BatchUid, string Label)
{
    /// <summary>The batch's label.</summary>
    public override string ToString() => Label;
}

/// <summary>One serial unit on the screen, with whether the return takes it.</summary>
public sealed class ReturnUnitChoice : INotifyPropertyChanged
{
    private readonly Action ticked;
    private bool isChecked;

    internal ReturnUnitChoice(ReturnableUnit unit, string reason, Action ticked)
    {
        this.ticked = ticked;
        // The other codes follow the main code only when there are any.
        Label = unit.OtherCodes.Length > 0 ? $"{unit.Code}, {unit.OtherCodes}" : unit.Code;
        CanReturn = unit.CanReturn;
        Reason = reason;
        SerialUid = unit.SerialUid;
    }

    /// <summary>Says when a box's check alone changed.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The serial taken.</summary>
    public Guid SerialUid { get; }

    /// <summary>Its codes.</summary>
    public string Label { get; }

    /// <summary>Whether it can go back, else a rule says why not.</summary>
    public bool CanReturn { get; }

    /// <summary>Why not, else nothing.</summary>
    public string Reason { get; }

    /// <summary>Whether there is a reason to show.</summary>
    public bool HasReason => Reason.Length > 0;

    /// <summary>Whether to take it.</summary>
    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // A unit that cannot go back stays unticked whatever the box sends.
            var now = value && CanReturn;
            // Setting the same state again raises nothing and does not call the tally.
            if (now == isChecked)
            {
                return;
            }
            isChecked = now;

            // Before telling the rest, the screen counts on the tally the relay below reads.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            ticked();
        }
    }
}

/// <summary>The purchase lists' date filter: a duration picker that starts on "any date" and offers the short presets.</summary>
public static class PurchaseDateFilter
{
    private static readonly ReportPreset[] Presets =
    [
        ReportPreset.Today, ReportPreset.Yesterday, ReportPreset.Last7Days, ReportPreset.Last30Days,
        ReportPreset.ThisMonth, ReportPreset.PreviousMonth, ReportPreset.ThisYear,
    ];

    public static DurationPickerViewModel Create(ILocaliser localiser, IValueFormatter formatter,
        Func<DateOnly> today, Func<DayOfWeek> firstDayOfWeek) =>
        new(localiser, formatter, today, firstDayOfWeek, null, Presets, ReportPreset.Last30Days, null, null, null,
            startsOnAnyDate: true);
}

/// <summary>Buying the product's mark-up, mathematics alone.</summary>
public static class PurchasePriceMath
{
    /// <summary>The price the product's mark-up gives for the cost here, else nothing worth showing.</summary>
    /// <param name="lineCost">The cost just typed in.</param>
    /// <param name="currentPrice">The price on the product today.</param>
    /// <param name="costOnFile">The cost the figure was keyed against.</param>
    /// <param name="roundStep">The round-off step in force.</param>
    public static Money? Hint(Money lineCost, Money currentPrice, Money costOnFile, int roundStep)
    {
        // Any zero or negative input makes the ratio meaningless or a division by zero, so no hint
        // is offered.
        if (lineCost.ScaledUnits <= 0 || currentPrice.ScaledUnits <= 0 || costOnFile.ScaledUnits <= 0)
        {
            return null;
        }

        var step = StepSize(roundStep);
        try
        {
            // Scales the shown price by the cost ratio, so the mark-up survives: cost 120, price
            // 150 on a cost of 100 gives 180, then snaps to the nearest step, halves going up.
            var price = decimal.Round(lineCost.ToDecimal() * currentPrice.ToDecimal()
                / costOnFile.ToDecimal() / step, 0, MidpointRounding.AwayFromZero) * step;
            if (price <= 0m)
            {
                return null;
            }

            var money = Money.FromDecimal(price, currentPrice.Currency);
            // A hint equal to today's price says nothing new, so it is dropped.
            return money == currentPrice ? null : money;
        }
        catch (Exception e) when (e is OverflowException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>The size of the step the round-off setting names.</summary>
    /// <param name="roundStep">The round-off step in force.</param>
    public static decimal StepSize(int roundStep) => roundStep switch
    {
        // The setting's values name whole-unit multiples (SettingsCatalog.PurchasePriceRoundStep*).
        1 => RoundOffSteps.Size(RoundOffStep.One),
        10 => RoundOffSteps.Size(RoundOffStep.Ten),
        _ => RoundOffSteps.Size(RoundOffStep.Five),
    };

    /// <summary>The mark-up an amount stands over its cost by, or nothing when the cost is nothing.</summary>
    /// <param name="price">The amount.</param>
    /// <param name="cost">What it costs.</param>
    public static decimal? MarkupPercent(decimal price, Money cost) => cost.ScaledUnits <= 0
        ? null : decimal.Round((price - cost.ToDecimal()) / cost.ToDecimal() * 100m,
            1, MidpointRounding.AwayFromZero);

    /// <summary>The amount as money, or nothing when the amount will not fit.</summary>
    /// <param name="amount">The amount, in whole currency.</param>
    /// <param name="currency">Its currency.</param>
    public static Money? AsMoney(decimal amount, Currency currency)
    {
        try
        {
            // Rounded to four places before conversion, so a long fraction cannot be what makes it
            // fail.
            return Money.FromDecimal(decimal.Round(amount, 4, MidpointRounding.AwayFromZero), currency);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}

/// <summary>
/// The price decision, taken on a worker because it reads the lots in stock over the ledger and
/// against a screen's rule set would drop the screen for a moment.
/// </summary>
public sealed class PurchasePriceSave
{
    private readonly IReadOnlyList<ReceiptLineViewModel> lines;
    private readonly List<PurchasePriceChange> changes;
    private readonly bool snapshotFailed;
    private IReadOnlyList<PurchasePriceResult>? results;
    private bool applyFailed;

    private PurchasePriceSave(IReadOnlyList<ReceiptLineViewModel> lines, List<PurchasePriceChange> changes, bool snapshotFailed)
    {
        this.lines = lines;
        this.changes = changes;
        this.snapshotFailed = snapshotFailed;
    }

    public IReadOnlyList<PurchasePriceChange> Changes => changes;

    public IReadOnlyList<PurchasePriceResult>? Results => results;

    /// <summary>Builds the batch of changes against the lots in stock.</summary>
    public static async Task<PurchasePriceSave> PrepareAsync(
        IPurchasePrices prices, IReadOnlyList<ReceiptLineViewModel> lines, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prices);
        ArgumentNullException.ThrowIfNull(lines);

        // Only lines whose prices were edited take part; with none, the batch is empty and the lot
        // read is skipped.
        var priced = lines.Where(line => line.Prices.HasChanges).ToArray();
        if (priced.Length == 0)
        {
            return new PurchasePriceSave(lines.ToArray(), [], false);
        }

        // Each product is asked for once even when several lines need its lots.
        var needing = priced.Where(line => line.Prices.NeedsLotsBeforeSave)
            .Select(line => line.Product.ProductUid).Distinct().ToArray();
        IReadOnlyDictionary<Guid, IReadOnlyList<LotInStock>> snapshot = new Dictionary<Guid, IReadOnlyList<LotInStock>>();
        var snapshotFailed = false;
        if (needing.Length > 0)
        {
            try
            {
                // Cancellation passes through to the caller; any other failure only marks the
                // snapshot as failed.
                snapshot = await Task.Run(() => prices.LotsInStockAsync(needing, cancellationToken), cancellationToken)
                    .ConfigureAwait(true);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                snapshotFailed = true;
            }
        }

        // One product entered twice carries two edits; building them apart would let the later one
        // overwrite the earlier silently, the screen never being able to tell them apart.
        var changes = new List<PurchasePriceChange>();
        foreach (var line in priced)
        {
            var product = line.Product.ProductUid;
            // A product with no lots in the snapshot, or one never asked for, is priced against an
            // empty list.
            var lots = snapshot.TryGetValue(product, out var found) ? found : Array.Empty<LotInStock>();
            if (line.Prices.ToPriceChange(lots) is not { } change)
            {
                continue;
            }

            var index = changes.FindIndex(existing => existing.ProductUid == product);
            if (index < 0)
            {
                changes.Add(change);
                continue;
            }

            var merged = changes[index];
            // The later line's price and MRP win where it sets them, the earlier ones stay where
            // it does not, and the lot MRP flag is kept once either line asks for it.
            changes[index] = merged with
            {
                NewPrice = change.NewPrice ?? merged.NewPrice,
                NewMrp = change.NewMrp ?? merged.NewMrp,
                SetLotMrp = merged.SetLotMrp || change.SetLotMrp,
            };
        }

        return new PurchasePriceSave(lines.ToArray(), changes, snapshotFailed);
    }

    /// <summary>Runs the control's rule set over them; off the main thread, like every save here.</summary>
    public async Task ApplyAsync(IPurchasePrices prices, UserActor actor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prices);
        ArgumentNullException.ThrowIfNull(actor);
        // An empty batch makes no call, and Report then shows nothing from the rules.
        if (changes.Count == 0)
        {
            return;
        }

        // A failed lot read means the changes were built without lots, so none are sent and the
        // warning goes out instead.
        if (snapshotFailed)
        {
            // The batch waits rather than applying guesswork.
            applyFailed = true;
            return;
        }

        try
        {
            results = await Task.Run(
                () => prices.ApplyAsync(actor, changes, cancellationToken), cancellationToken).ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            applyFailed = true;
        }
    }

    /// <summary>Says in the status what the rules did; the save has already gone through.</summary>
    public void Report(INotifier notifier, ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        var names = new Dictionary<Guid, string>();
        foreach (var line in lines)
        {
            // The first line's name is kept for a product entered more than once.
            names.TryAdd(line.Product.ProductUid, line.ProductName);
        }

        // Filled by ReportApplied, then read below, so the below-cost check knows which products
        // actually took their new price.
        var applied = new HashSet<Guid>();
        if (applyFailed)
        {
            notifier.Warning(localiser.Text(PurchasePriceStringKeys.ApplyFailed));
        }

        // No results after a failure or an empty batch, so only the failure warning and below-cost
        // checks remain.
        if (results is { } answered)
        {
            ReportApplied(notifier, localiser, formatter, answered, applied, product => names.GetValueOrDefault(product, string.Empty));
            ReportRefused(notifier, localiser, formatter, answered, product => names.GetValueOrDefault(product, string.Empty));
        }

        foreach (var line in lines)
        {
            // Runs even after a failure, with no product counted as applied.
            if (line.Prices.BelowCostAfterSave(applied.Contains(line.Product.ProductUid)) is { } below)
            {
                notifier.Warning(GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.BelowCostToast,
                    ("product", line.ProductName), ("cost", formatter.Amount(below.Item1)), ("price", formatter.Amount(below.Item2))));
            }
        }
    }

    private static void ReportApplied(
        INotifier notifier, ILocaliser localiser, IValueFormatter formatter,
        IReadOnlyList<PurchasePriceResult> answered, HashSet<Guid> applied, Func<Guid, string> nameOf)
    {
        var moved = answered.Where(result => result.Verdict == PurchasePriceVerdict.Applied).ToArray();
        // Lots are totalled over every result, refused products included, so a lot count can show
        // with no product applied.
        var lotsSet = answered.Sum(result => result.LotsChanged);
        foreach (var result in moved)
        {
            applied.Add(result.ProductUid);
        }

        // Nothing moved and no lots set means no info message at all.
        if (moved.Length == 0 && lotsSet == 0)
        {
            return;
        }

        // One or two products are named; three or more are only counted.
        var summary = moved.Length switch
        {
            0 => string.Empty,
            1 => GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.AppliedOne, ("product", nameOf(moved[0].ProductUid))),
            2 => GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.AppliedTwo,
                ("first", nameOf(moved[0].ProductUid)), ("second", nameOf(moved[1].ProductUid))),
            _ => localiser.Plural(PurchasePriceStringKeys.AppliedMany, moved.Length, Count(formatter, moved.Length)),
        };
        if (lotsSet > 0)
        {
            var lots = localiser.Plural(PurchasePriceStringKeys.LotsSet, lotsSet, Count(formatter, lotsSet));
            // With no product applied the message is the lot count alone, with no leading space.
            summary = summary.Length > 0 ? $"{summary} {lots}" : lots;
        }

        notifier.Info(summary);
    }

    private static void ReportRefused(
        INotifier notifier, ILocaliser localiser, IValueFormatter formatter,
        IReadOnlyList<PurchasePriceResult> answered, Func<Guid, string> nameOf)
    {
        foreach (var result in answered)
        {
            // A refusal and a lot refusal can both come from one result, giving two warnings.
            if (ReasonOf(result.Verdict) is { } reason)
            {
                notifier.Warning(GoodsReceivedText.Say(localiser, PurchasePriceStringKeys.Refused,
                    ("product", nameOf(result.ProductUid)), ("reason", localiser.Text(reason))));
            }

            if (result.LotsRefused > 0)
            {
                notifier.Warning(localiser.Plural(PurchasePriceStringKeys.LotsRefused, result.LotsRefused,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["count"] = formatter.Count(result.LotsRefused),
                        ["product"] = nameOf(result.ProductUid),
                    }));
            }
        }
    }

    private static ResourceKey? ReasonOf(PurchasePriceVerdict verdict) => verdict switch
    {
        PurchasePriceVerdict.Applied or PurchasePriceVerdict.Unchanged => null,
        PurchasePriceVerdict.PriceAboveMrp => PurchasePriceStringKeys.ReasonAboveMrp,
        PurchasePriceVerdict.NotPermitted => PurchasePriceStringKeys.ReasonNotPermitted,
        PurchasePriceVerdict.NotOnThisComputer => PurchasePriceStringKeys.ReasonNotHere,
        PurchasePriceVerdict.ProductMissing => PurchasePriceStringKeys.ReasonMissing,
        PurchasePriceVerdict.PriceNegative => PurchasePriceStringKeys.ReasonNegative,
        _ => PurchasePriceStringKeys.ReasonRefused,
    };

    /// <summary>
    /// The same ordinal "count" key is used by every plural count message here.
    /// </summary>
    private static Dictionary<string, string> Count(IValueFormatter formatter, int count) =>
        new(StringComparer.Ordinal) { ["count"] = formatter.Count(count) };
}
