/*
 * Bundles the services, permission checks and wording helpers that the transfer pages share, so
 * each page takes one object rather than many. Construction rejects null required services,
 * substitutes NullNotifier.Instance for a missing notifier and leaves the draft guard possibly
 * null. The note exporter is attached afterwards through AttachNoteExport and stays null until
 * then. The permission flags query the permission set on every read rather than caching. The
 * wording helpers map transfer statuses and refusal verdicts to localised text, with RefusalFor on
 * an outcome filling product, batch and quantity placeholders through Text and falling back to the
 * verdict-only overload.
 */
using System.Collections.ObjectModel;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.TransfersAndApprovals)]
public sealed class TransferPageContext
{
    /// <summary>
    /// Stored location kind that StockPlaces excludes outright, before the general holds-stock test
    /// is applied.
    /// </summary>
    private const int SupplierKind = 4;

    /// <summary>
    /// Each context creates its own link instance, which every page receiving this context shares.
    /// </summary>
    public DocumentBulkEditLink BulkEdit { get; } = new DocumentBulkEditLink();

    public TransferPageContext(
        ILocaliser localiser,
        IValueFormatter formatter,
        TransferPageOperations operations,
        TransferPageReads reads,
        IActorSource actors,
        IPermissionSet permissions,
        TransferNotePdf note,
        Currency currency,
        INotifier? notifier = null,
        DraftLeaveGuard? draftLeave = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(operations);
        ArgumentNullException.ThrowIfNull(reads);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(note);
        Localiser = localiser;
        Formatter = formatter;
        Operations = operations;
        Reads = reads;
        Actors = actors;
        Permissions = permissions;
        Note = note;
        Currency = currency;
        Notifier = notifier ?? NullNotifier.Instance;
        DraftLeave = draftLeave;
    }

    public INotifier Notifier { get; }

    /// <summary>
    /// Guards leaving a page while a transfer is still being drafted.
    /// </summary>
    public DraftLeaveGuard? DraftLeave { get; }

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    public TransferPageOperations Operations { get; }

    public TransferPageReads Reads { get; }

    public IActorSource Actors { get; }

    public IPermissionSet Permissions { get; }

    /// <summary>
    /// Builds the dispatch note a dispatched transfer prints.
    /// </summary>
    public TransferNotePdf Note { get; }

    /// <summary>
    /// Turns the dispatch note into the chosen table file. Null until it is attached.
    /// </summary>
    public Func<TalroVia.Application.Interchange.TableExportFormat,
        RecordExportData,
        Func<byte[], System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>>, bool,
        System.Threading.CancellationToken, System.Threading.Tasks.Task<RecordExportOutcome>>? NoteExport { get; private set; }

    /// <summary>Attaches the table export the Print command uses.</summary>
    public void AttachNoteExport(Func<TalroVia.Application.Interchange.TableExportFormat,
        RecordExportData,
        Func<byte[], System.Threading.CancellationToken, System.Threading.Tasks.Task<bool>>, bool,
        System.Threading.CancellationToken, System.Threading.Tasks.Task<RecordExportOutcome>> exporter)
    {
        // Attaching again replaces the previous exporter.
        ArgumentNullException.ThrowIfNull(exporter);
        NoteExport = exporter;
    }

    /// <summary>
    /// The currency the transfer pages value stock in.
    /// </summary>
    public Currency Currency { get; }

    /// <summary>
    /// Each of these flags calls Permissions.Has on every read, so a changed permission set shows
    /// up without rebuilding the context.
    /// </summary>
    public bool CanCreate => Permissions.Has(TalroVia.Application.Security.Permissions.InventoryTransferCreate);

    public bool CanReceive => Permissions.Has(TalroVia.Application.Security.Permissions.InventoryTransferReceive);

    public bool CanApprove => Permissions.Has(TalroVia.Application.Security.Permissions.ApproveStockTransfer);

    /// <summary>
    /// Choosing a batch is gated on managing batches.
    /// </summary>
    public bool CanChooseBatch => Permissions.Has(TalroVia.Application.Security.Permissions.InventoryBatchManage);

    public bool CanSeeCost => Permissions.Has(TalroVia.Application.Security.Permissions.ProductViewCost);

    public IReadOnlyList<TransferPlaceViewModel> StockPlaces()
    {
        var places = new List<TransferPlaceViewModel>();
        // A place qualifies only when it is active, not archived, not of the excluded kind, and of
        // a kind that holds stock once its stored value is converted. Each call reads the places
        // afresh.
        places.AddRange(Reads.Places().Where(location => location.IsActive && !location.IsArchived
            && location.Kind != SupplierKind
            && LocationKinds.HoldsStock(LocationKinds.FromStored(location.Kind)))
            .Select(static location => new TransferPlaceViewModel(location.Uid, location.Name)));
        // Wrapped so callers receive a read-only view of the freshly built list.
        return new ReadOnlyCollection<TransferPlaceViewModel>(places);
    }

    /// <summary>
    /// Searches every place, including archived or inactive ones, and returns an empty string for
    /// an unknown uid.
    /// </summary>
    public string PlaceName(Guid uid) =>
        Reads.Places().FirstOrDefault(location => location.Uid == uid)?.Name ?? string.Empty;

    public Guid Me()
    {
        // An InvalidOperationException from the actor source yields Guid.Empty instead of
        // propagating; any other exception still escapes.
        try
        {
            return Actors.BeginActionAs().UserUid;
        }
        catch (InvalidOperationException)
        {
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Any status not named here, Cancelled among them, takes the cancelled label with a neutral
    /// tone.
    /// </summary>
    public (string Label, StatusTone Tone) StatusOf(TransferStatus status) => status switch
    {
        TransferStatus.Draft => (Localiser.Text(TransferStringKeys.StatusDraft), StatusTone.Neutral),
        TransferStatus.Requested => (Localiser.Text(TransferStringKeys.StatusRequested), StatusTone.Info),
        TransferStatus.Approved => (Localiser.Text(TransferStringKeys.StatusApproved), StatusTone.Positive),
        TransferStatus.InTransit => (Localiser.Text(TransferStringKeys.StatusInTransit), StatusTone.Warn),
        TransferStatus.PartiallyReceived => (Localiser.Text(TransferStringKeys.StatusPartial), StatusTone.Warn),
        TransferStatus.Received => (Localiser.Text(TransferStringKeys.StatusReceived), StatusTone.Positive),
        _ => (Localiser.Text(TransferStringKeys.StatusCancelled), StatusTone.Neutral)
    };

    /// <summary>
    /// Applied maps to an empty string. Verdicts not listed, including RefusedStockShort,
    /// RefusedSerial and RefusedDeviceVariantMoved, get the not-pending wording; the outcome
    /// overload words those three itself.
    /// </summary>
    public string RefusalFor(TransferVerdict verdict) => verdict switch
    {
        TransferVerdict.Applied => string.Empty,
        TransferVerdict.RefusedNoLines => Localiser.Text(TransferStringKeys.RefusedNoLines),
        TransferVerdict.RefusedSameLocation => Localiser.Text(TransferStringKeys.RefusedSameLocation),
        TransferVerdict.RefusedUnknownLocation => Localiser.Text(TransferStringKeys.RefusedUnknownLocation),
        TransferVerdict.RefusedUnknownProduct => Localiser.Text(TransferStringKeys.RefusedUnknownProduct),
        TransferVerdict.RefusedNoNumberingSeries => Localiser.Text(TransferStringKeys.RefusedNoSeries),
        TransferVerdict.RefusedNotInTransit => Localiser.Text(TransferStringKeys.RefusedNotInTransit),
        TransferVerdict.RefusedOverReceipt => Localiser.Text(TransferStringKeys.RefusedOverReceipt),
        TransferVerdict.RefusedNoDiscrepancyReason => Localiser.Text(TransferStringKeys.RefusedNoDiscrepancyReason),
        TransferVerdict.RefusedNotPending => Localiser.Text(TransferStringKeys.RefusedNotPending),
        TransferVerdict.RefusedNoReason => Localiser.Text(TransferStringKeys.RefusedNoCancelReason),
        TransferVerdict.RefusedRaced => Localiser.Text(TransferStringKeys.RefusedRaced),
        TransferVerdict.RefusedBatch => Localiser.Text(TransferStringKeys.RefusedBatch),
        TransferVerdict.RefusedApprovalRequired => Localiser.Text(TransferStringKeys.RefusedApproval),
        _ => Localiser.Text(TransferStringKeys.RefusedNotPending)
    };

    /// <summary>
    /// Words the refusal of an outcome, naming the refused product where the
    /// verdict concerns one, and the batch where it is the batch that holds too few.
    /// </summary>
    public string RefusalFor(TransferOutcome outcome, Func<Guid, string> productName, Func<Guid, string>? batchName = null)
    {
        ArgumentNullException.ThrowIfNull(productName);
        // The product lookup is skipped when no product is named, leaving the product placeholder
        // empty.
        var product = outcome.RefusedProductUid == Guid.Empty ? string.Empty
            : productName(outcome.RefusedProductUid);
        // The guarded stock-short arm must come before the plain one. It applies only when both a
        // refused batch and a batch-name lookup exist; otherwise the product-level wording is
        // used. A missing available quantity becomes an empty placeholder.
        return outcome.Verdict switch
        {
            TransferVerdict.RefusedStockShort when outcome.RefusedBatchUid is { } batch && batchName is not null =>
                Text(TransferStringKeys.RefusedBatchShort, ("batch", batchName(batch)), ("product", product),
                    ("available", outcome.Available is { } held ? Formatter.Quantity(held) : string.Empty)),
            TransferVerdict.RefusedStockShort => Text(TransferStringKeys.RefusedStockShort,
                ("product", product), ("available",
                    outcome.Available is { } available ? Formatter.Quantity(available) : string.Empty)),
            TransferVerdict.RefusedSerial => Text(TransferStringKeys.RefusedSerialUnits,
                ("product", product)),
            TransferVerdict.RefusedDeviceVariantMoved => Text(TransferStringKeys.RefusedDeviceVariantMoved,
                ("product", product)),
            _ => RefusalFor(outcome.Verdict)
        };
    }

    public string Text(ResourceKey key, params (string Name, string Value)[] pairs)
    {
        // Ordinal keys match placeholder names exactly. A repeated name keeps its last value, and
        // a call with no pairs passes an empty dictionary.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in pairs)
        {
            values[pair.Name] = pair.Value;
        }

        return Localiser.Text(key, values);
    }
}
