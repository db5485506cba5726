/*
 * Defines the records and the line view model behind a stock-count screen: rows listing counts,
 * choices of counts and batches, the outcome of applying a count, and one line per product or
 * batch. A line shows either a single Entry text or, after UsePackBoxes, one box per packaging
 * level. Editing any box recomputes Total through TryReadBoxes and then re-raises the line's
 * Edited. Difference, DifferenceSign and Total notify only when their value changes, while most
 * other display strings are init-only.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.StockCount)]
public sealed record CountRowViewModel(
    Guid Uid, string Number, string Name, StockCountStatus Status,
    string StatusName, StatusTone StatusTone,
    string Location, string Date, DateOnly At = default)
{
    /// <summary>
    /// Cancelled counts are shown faded.
    /// </summary>
    public bool IsFaded => Status == StockCountStatus.Cancelled;

    /// <summary>
    /// An empty Location string counts as having no location.
    /// </summary>
    public bool HasLocation => Location.Length > 0;
}

[EditionFeature(Feature.StockCount)]
public sealed record CountChoiceViewModel(int Key, Guid Uid, string Title, string Line = "");

[EditionFeature(Feature.StockCount)]
public sealed record CountBatchChoiceViewModel(Guid? BatchUid, string Title);

[EditionFeature(Feature.StockCount)]
public readonly record struct CountApplyResult(
    GuardedOutcome<StockCountOutcome> Outcome,
    ApprovalVerdict? Approval);

/// <summary>
/// ProductUnit is what each box's level is turned into a unit against, and FormatTotal renders the
/// summed quantity as the Total text.
/// </summary>
[EditionFeature(Feature.StockCount)]
public sealed record CountPackSetup(Unit ProductUnit, Func<Quantity, string> FormatTotal);

[EditionFeature(Feature.StockCount)]
public sealed partial class CountLineViewModel : INotifyPropertyChanged
{
    private string entry;
    /// <summary>
    /// Stays null until UsePackBoxes runs; while it is null, TryReadBoxes returns false and Total
    /// stays empty.
    /// </summary>
    private CountPackSetup? setup;
    private QuantitySign differenceSign;
    private string total = string.Empty;

    /// <summary>
    /// Cleared and refilled by UsePackBoxes; HasBoxes and HasSingleBox are derived from its count.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<CountPackBoxViewModel> Boxes { get; } = new();

    public string EntryPlaceholder
    {
        get;
        init;
    } = string.Empty;

    public string EntryName
    {
        get;
        init;
    } = string.Empty;

    public string JustCounted
    {
        get;
        init;
    } = string.Empty;

    public string Expected
    {
        get;
        init;
    } = string.Empty;

    public string ExpectedPacks
    {
        get;
        init;
    } = string.Empty;

    public string CountedPacks
    {
        get;
        init;
    } = string.Empty;

    private string difference = string.Empty;

    public string DifferencePercent
    {
        get;
        init;
    } = string.Empty;

    public string SoldUnder
    {
        get;
        init;
    } = string.Empty;

    public string Unexplained
    {
        get;
        init;
    } = string.Empty;

    public string Value
    {
        get;
        init;
    } = string.Empty;

    public CountLineViewModel(Guid productUid, Guid? batchUid, string productName, string detail, string counted, string entry)
    {
        ProductUid = productUid;
        BatchUid = batchUid;
        ProductName = productName;
        Detail = detail;
        Counted = counted;
        this.entry = entry;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid ProductUid
    {
        get;
    }

    public Guid? BatchUid
    {
        get;
    }

    public string ProductName
    {
        get;
    }

    public string Detail
    {
        get;
    }

    public string Counted
    {
        get;
    }

    public event EventHandler? Edited;

    public string Entry
    {
        get => entry;
        set
        {
            // Unlike Difference and Total, this setter notifies and raises Edited even when the
            // new value equals the old one.
            entry = value ?? string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Entry)));
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool HasBoxes => Boxes.Count > 0;

    /// <summary>
    /// True exactly when Boxes is empty, the opposite of HasBoxes.
    /// </summary>
    public bool HasSingleBox => Boxes.Count == 0;

    public IInputRule? EntryRule
    {
        get;
        init;
    }

    public bool IsJustCounted
    {
        get;
        init;
    }

    public bool HasExpectedPacks => ExpectedPacks.Length > 0;

    public bool HasCountedPacks => CountedPacks.Length > 0;

    public string Difference
    {
        get => difference;
        set
        {
            // Ordinal equality skips the notification when the text is unchanged.
            if (string.Equals(difference, value, StringComparison.Ordinal))
            {
                return;
            }

            difference = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Difference)));
        }
    }

    public QuantitySign DifferenceSign
    {
        get => differenceSign;
        set
        {
            if (differenceSign == value)
            {
                return;
            }

            differenceSign = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DifferenceSign)));
        }
    }

    public QuantitySign UnexplainedSign
    {
        get;
        init;
    }

    public bool IsExplained
    {
        get;
        init;
    }

    public string Total
    {
        get => total;
        // Only RecomputeTotal assigns this.
        private set
        {
            if (string.Equals(total, value, StringComparison.Ordinal))
            {
                return;
            }

            total = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Total)));
        }
    }

    internal void UsePackBoxes(CountPackSetup packSetup, IEnumerable<CountPackBoxViewModel> boxes)
    {
        ArgumentNullException.ThrowIfNull(packSetup);
        ArgumentNullException.ThrowIfNull(boxes);

        // The setup is stored before the boxes are added, so the RecomputeTotal calls below can
        // convert each level against the product unit.
        setup = packSetup;
        Boxes.Clear();
        foreach (var box in boxes)
        {
            // Each box's handler recomputes Total before forwarding the line's Edited, so anyone
            // listening to the line already sees the updated total.
            box.Owner = this;
            box.Edited += (_, _) =>
            {
                RecomputeTotal();
                Edited?.Invoke(this, EventArgs.Empty);
            };
            Boxes.Add(box);
        }

        // Runs once after all boxes are added, so Total reflects their starting texts; the Has*
        // notifications follow because the box count changed.
        RecomputeTotal();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasBoxes)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSingleBox)));
    }

    /// <summary>
    /// Total is empty whenever there is no setup, the boxes cannot be read, or reading yields no
    /// quantity; otherwise the setup's formatter renders the summed quantity.
    /// </summary>
    /// <summary>
    /// Sums the packaging boxes into one quantity of the product: each box's typed count of its level,
    /// turned into base units. Empty boxes count nothing; a box whose text does not read as a count fails the
    /// whole read; no box typed at all reads as no quantity.
    /// </summary>
    internal bool TryReadBoxes(out Quantity? counted)
    {
        // If a box's level maps to a unit of 12 base units, boxes reading "2" and "3" (the second
        // at a level of 1 base unit) give 2 × 12 + 3 = 27 base units.
        counted = null;
        if (setup is null) return false;
        foreach (var box in Boxes)
        {
            var text = box.Text.Trim();
            // Blank boxes are skipped; if every box is blank, the loop ends with counted still
            // null and the method returns true.
            if (text.Length == 0) continue;
            // Any box without a NumericRule, with unreadable text or with a negative count stops
            // the read, and counted may already hold a partial sum when false is returned.
            if (box.Rule is not NumericRule rule || !rule.TryRead(text, out decimal packs) || packs < 0m) return false;
            var inBase = Quantity.FromDecimal(packs, box.Level.AsUnit(setup.ProductUnit)).ToBase();
            // The first readable box starts the sum and each later one is added in base units.
            counted = counted is { } sum ? sum + inBase : inBase;
        }
        return true;
    }

    private void RecomputeTotal()
    {
        // A failed read and a read with no typed box both leave Total empty, so no stale total
        // remains after an invalid entry.
        Total = setup is not null &&
                TryReadBoxes(out var counted) &&
                counted is { } quantity
            ? setup.FormatTotal(quantity)
            : string.Empty;
    }
}
