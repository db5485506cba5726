using System;
using System.Collections.Generic;
using TalroVia.Presentation.ViewModels;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.Features.Variants;

/// <summary>
/// One product variant offered as a choice in a picker.
/// </summary>
[EditionFeature(Feature.VariantUnitTracking)]
public sealed record DistributeVariantChoice(Guid Uid, string Name)
{
    /// <summary>
    /// Pickers display the record through ToString, so the name is shown instead of the record's
    /// field dump.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// One physical unit being reassigned — the row's identity along with whether
/// it may move at all, and the available destinations.
/// </summary>
[EditionFeature(Feature.VariantUnitTracking)]
public sealed class DistributeUnitLine : DistributeLine
{
    private DistributeVariantChoice selected;
    private readonly Action changed;

    internal DistributeUnitLine(
        Guid serialUid, string serialNo, string? note, bool canMove,
        IReadOnlyList<DistributeVariantChoice> choices, Action changed)
    {
        SerialUid = serialUid;
        SerialNo = serialNo;
        Note = note;
        CanMove = canMove;
        Choices = choices;
        // The first choice is the initial selection, so choices must hold at least one entry; an
        // empty list throws here.
        selected = choices[0];
        this.changed = changed;
    }

    public Guid SerialUid { get; }
    public string SerialNo { get; }
    public string? Note { get; }

    /// <summary>
    /// Whether this unit may be moved to another variant.
    /// </summary>
    public bool CanMove { get; }

    public IReadOnlyList<DistributeVariantChoice> Choices { get; }

    public DistributeVariantChoice Selected
    {
        get => selected;
        set
        {
            // Null and unchanged picks are ignored so bindings cannot clear the row or fire
            // spurious change notifications.
            if (value is null || Equals(selected, value)) return;
            selected = value;
            Raise(nameof(Selected));
            // The owner callback runs after the property notification, so it sees the new
            // selection already in place.
            changed();
        }
    }
}

/// <summary>
/// One stock movement reason offered as a choice in a picker.
/// </summary>
[EditionFeature(Feature.VariantUnitTracking)]
public sealed record DistributeReasonChoice(MovementReason Reason, string Name)
{
    public override string ToString() => Name;
}
