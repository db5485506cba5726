using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The operations an adjustment page works against, together with the reads and settings the
/// page needs from the composition root.
/// </summary>
public sealed record AdjustmentPageServices(
    ViewAdjustmentListOperation List,
    ViewAdjustmentDocumentOperation Document,
    ViewAdjustmentLineOperation Line,
    CreateAdjustmentOperation Create,
    VoidAdjustmentOperation Void,
    ProductSearchOperation Search,
    IApprovalBroker Approvals,
    IActorSource Actors,
    Func<IReadOnlyList<AdjustmentLocationChoice>> Locations,
    Func<StockIntent, bool> Route,
    Func<Guid> NewClientKey,
    Func<DateOnly> Today,
    Currency Currency,
    bool BatchesInBuild,
    bool SerialsInBuild,
    // How a line's pack is counted. Defaulted, like the other optional reads.
    PackStockReader? PackStock = null,
    // How the editor lists candidates, defaulted away so a page paints and works without it.
    IProductPicking? Picking = null,
    Func<DayOfWeek>? FirstDayOfWeek = null,
    IParentVariantSource? ParentVariants = null,
    // Reads a staged document's value in scaled units.
    Func<NewAdjustment, long>? ValueScaledUnits = null,
    ILibraryPicking? Library = null)
{
    /// <summary>
    /// Reads a staged document's value through the function the composition root set.
    /// </summary>
    public long ValueOf(NewAdjustment request) =>
        (ValueScaledUnits ?? throw new InvalidOperationException(
            "The adjustment page was composed without a valuation.")).Invoke(request);
}

/// <summary>
/// One selectable choice in an adjustment line's batch picker. A null uid stands for no
/// particular batch.
/// </summary>
public sealed record AdjustmentBatchOption(Guid? Uid, string Label);

/// <summary>
/// One serialised unit in the picker - tickable rather than a stepper, because each carries
/// its own identity. Notifies on its own flip and reports the change to its owner.
/// </summary>
public sealed class AdjustmentUnitOption : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// The owner's callback takes no arguments, so on each flip the owner has to re-read which
    /// units are chosen.
    /// </summary>
    private readonly Action changed;
    private bool isChosen;

    public AdjustmentUnitOption(Guid uid, string serialNo, Action changed)
    {
        // The callback is checked at construction because the setter calls it with no null check;
        // a null callback would fail only on the first tick.
        ArgumentNullException.ThrowIfNull(changed);
        Uid = uid;
        // A null serial number becomes empty, so the label always has text to bind to.
        SerialNo = serialNo ?? string.Empty;
        this.changed = changed;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public Guid Uid { get; }

    public string SerialNo { get; }

    public bool IsChosen
    {
        get => isChosen;
        set
        {
            // Same-value writes return here, so a binding that echoes the current value back
            // raises no PropertyChanged and does not call the owner twice.
            if (isChosen == value) return;
            isChosen = value;
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChosen)));
            // The owner is told after the field and the notification have changed, so when it
            // reads IsChosen on any unit it already sees the new state.
            changed();
        }
    }
}
