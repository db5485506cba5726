using System.ComponentModel;
using FluentIcons.Common;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Promotions;

/// <summary>Row data for the Promotions list — one promotion.</summary>
[EditionFeature(Feature.Promotions)]
public sealed record PromotionListItem(
    Guid Uid,
    string Name,
    string Discount,
    string Dates,
    string Products,
    string Status,
    StatusTone Tone);

/// <summary>Read-only grid row for the editor.</summary>
[EditionFeature(Feature.Promotions)]
public sealed record PromotionProductLine(
    Guid ProductUid,
    string Name,
    string Detail,
    string Price,
    string Note,
    bool HasNote);

/// <summary>One entry in the promotion-kind selector.</summary>
[EditionFeature(Feature.Promotions)]
public sealed record PromotionKindChoice(PromotionKind Kind, string Label)
{
    /// <inheritdoc />
    public override string ToString() => Label;
}

/// <summary>One overlap-warning line.</summary>
[EditionFeature(Feature.Promotions)]
public sealed record PromotionClashLine(string Text);

/// <summary>
/// A product row of the promo editor's picker; picking it notifies the owner.
/// </summary>
[EditionFeature(Feature.Promotions)]
public sealed class PromotionProductRowModel : INotifyPropertyChanged
{
    private readonly Action<PromotionProductRowModel, bool> picked;
    private bool isPicked;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid ProductUid { get; }
    public string Name { get; }
    public string Sku { get; }
    public string Detail { get; }
    public string Stock { get; init; } = string.Empty;
    public string Price { get; }
    public string HeldText { get; }
    /// <summary>
    /// A note exists whenever the text is non-empty; an empty string means no note.
    /// </summary>
    public bool IsHeld => HeldText.Length > 0;

    /// <summary>The row's conflict note.</summary>
    public string ConflictText { get; }

    /// <summary>Whether the row carries a conflict note.</summary>
    public bool HasConflict => ConflictText.Length > 0;

    /// <summary>Whether the row carries any note — held or conflicted.</summary>
    public bool HasNote => IsHeld || HasConflict;

    public string PickedName { get; }
    public string RemoveName { get; }
    public string RemoveText { get; }

    /// <summary>Whether this product is currently picked for the build.</summary>
    public bool IsPicked
    {
        get => isPicked;
        set
        {
            // Setting the same value does nothing, so the owner is told only about real changes.
            if (isPicked == value) return;
            isPicked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPicked)));
            // The owner callback runs after the change notification, and by then the row already
            // shows the new state.
            picked(this, value);
        }
    }

    public PromotionProductRowModel(
        Guid productUid,
        string name,
        string sku,
        string detail,
        string price,
        string heldText,
        string conflictText,
        bool isPicked,
        string pickedName,
        string removeName,
        string removeText,
        Action<PromotionProductRowModel, bool> picked)
    {
        // The callback is required because every change through IsPicked calls it without a null
        // check.
        ArgumentNullException.ThrowIfNull(picked);
        ProductUid = productUid;
        Name = name;
        Sku = sku;
        Detail = detail;
        Price = price;
        HeldText = heldText;
        ConflictText = conflictText;
        // The initial state is written to the field, so building a row neither raises events nor
        // calls the owner.
        this.isPicked = isPicked;
        PickedName = pickedName;
        RemoveName = removeName;
        RemoveText = removeText;
        this.picked = picked;
    }

    /// <summary>Sets the picked state without notifying the owner.</summary>
    public void SetPicked(bool value)
    {
        if (isPicked == value) return;
        isPicked = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPicked)));
    }
}
