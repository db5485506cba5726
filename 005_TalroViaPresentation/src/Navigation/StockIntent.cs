using TalroVia.Domain.Inventory;

namespace TalroVia.Presentation.Navigation;

/// <summary>
/// What to do with the Stock workspace once it is on screen — independently of which page it lands on.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this is separate from the target.</b> <c>NavigationDestination.StockOnHand</c> is one
/// destination among the Stock pages. Deriving the action from it would either
/// collapse variants or create a fictional destination. An intent carries identity (a product, a
/// document) that the Stock workspace consumes when it activates. <see cref="NavigationDestination"/>
/// has no route parameters by construction, so the identity travels here instead.
/// </para>
/// <para><b>Where the two are held.</b> Only by <c>NavigationService</c>. A recipient's
/// constructor never carries one, the <c>SalesIntent</c> rule applied here.
/// The Stock ring ratifies this shape as the model the remaining workspaces inherit.</para>
/// <para>
/// Every workspace keeps recovering its waiting work when its session announces, exactly as it does for
/// anything external. This intent is what a caller <i>adds</i> to that: it selects, it never sets a
/// filter, a query, or an implicit navigation result.
/// </para>
/// </remarks>
public sealed record StockIntent
{
    /// <summary>
    /// Private so that every intent comes from a factory below, which fixes the Kind and Target
    /// pair and checks the arguments for that kind.
    /// </summary>
    private StockIntent(
        StockIntentKind kind,
        NavigationDestination target,
        Guid? productUid = null,
        Guid? batchUid = null,
        Guid? serialUid = null,
        Guid? documentUid = null,
        MovementReason? reason = null,
        IReadOnlyList<Guid>? productUids = null)
    {
        Kind = kind;
        Target = target;
        ProductUid = productUid;
        BatchUid = batchUid;
        SerialUid = serialUid;
        DocumentUid = documentUid;
        Reason = reason;
        // When no list is given, ProductUids is derived from ProductUid, so it is never null: one
        // product gives a one-entry list and none gives an empty list. A caller can read
        // ProductUids without also checking ProductUid.
        ProductUids = productUids ?? (productUid is { } one ? new[] { one } : Array.Empty<Guid>());
    }

    /// <summary>What to do.</summary>
    public StockIntentKind Kind { get; }

    /// <summary>The page the action opens.</summary>
    public NavigationDestination Target { get; }

    /// <summary>The product a product-scoped action is about, if any.</summary>
    public Guid? ProductUid { get; }

    /// <summary>The products an action named, one entry or many (Serials).</summary>
    public IReadOnlyList<Guid> ProductUids { get; }

    /// <summary>The batch a trace or a line is about, if any.</summary>
    public Guid? BatchUid { get; }

    /// <summary>The serial a trace or a line is about, if any.</summary>
    public Guid? SerialUid { get; }

    /// <summary>The adjustment, count, or transfer a document-scoped action is about.</summary>
    public Guid? DocumentUid { get; }

    /// <summary>A write-off's governed reason kind.</summary>
    public MovementReason? Reason { get; }

    /// <summary>Open one of the Stock outputs.</summary>
    public static StockIntent Page(NavigationDestination page)
    {
        // Only the six Stock outputs are accepted; ProductsDevices is rejected here even though
        // other factories target it.
        if (!IsStockPage(page))
        {
            // The rejected destination is passed as the actual value so the exception message
            // shows what was asked for.
            throw new ArgumentOutOfRangeException(nameof(page), page, "Not a Stock page.");
        }
        return new StockIntent(StockIntentKind.OpenPage, page);
    }

    /// <summary>Reveal a product in the Finder.</summary>
    public static StockIntent Product(Guid productUid)
        => new(StockIntentKind.ShowProduct, NavigationDestination.StockOnHand, productUid);

    /// <summary>Reveal the products no serial picker will accept, where they are resolved.</summary>
    public static StockIntent IncompleteDevices()
        => new(StockIntentKind.ShowIncompleteDevices, NavigationDestination.ProductsDevices);

    /// <summary>Draft an adjustment, optionally seeded with one line.</summary>
    public static StockIntent Adjust(Guid productUid, Guid? batchUid = null, Guid? serialUid = null)
    {
        // Either one alone, or neither, is allowed; only the pair is refused, so a line carries at
        // most one identity below the product.
        if (batchUid is not null && serialUid is not null)
        {
            // The serial parameter is named as the culprit although both were supplied.
            throw new ArgumentException("An adjustment line carries a batch or a serial, never both (ADR-0133 D2).", nameof(serialUid));
        }
        // Kind NewAdjustment is shared with NewAdjustment and WriteOff below, so a recipient has
        // to tell these apart by which fields are set, not by Kind.
        return new StockIntent(StockIntentKind.NewAdjustment, NavigationDestination.StockAdjustments, productUid, batchUid, serialUid);
    }

    /// <summary>Draft an adjustment with its header reason already chosen.</summary>
    /// <remarks>Stock on Hand's Increase/Decrease/Set actions carry the kind the register opens with.</remarks>
    public static StockIntent NewAdjustment(MovementReason? reason = null)
        => new(StockIntentKind.NewAdjustment, NavigationDestination.StockAdjustments, reason: reason);

    /// <summary>Draft a disposal — a write-off is filed through the ordinary adjustment register.</summary>
    public static StockIntent WriteOff(Guid productUid, Guid batchUid)
        => new(StockIntentKind.NewAdjustment, NavigationDestination.StockAdjustments, productUid, batchUid, reason: MovementReason.ExpiryWriteOff);

    /// <summary>Select one adjustment document in the register.</summary>
    public static StockIntent Adjustment(Guid adjustmentUid)
        => new(StockIntentKind.ShowAdjustment, NavigationDestination.StockAdjustments, documentUid: adjustmentUid);

    /// <summary>Select one stocktake in the register.</summary>
    public static StockIntent Count(Guid countUid)
        => new(StockIntentKind.ShowCount, NavigationDestination.StockCounts, documentUid: countUid);

    /// <summary>Select one transfer document in the register.</summary>
    public static StockIntent Transfer(Guid transferUid)
        => new(StockIntentKind.ShowTransfer, NavigationDestination.StockTransfers, documentUid: transferUid);

    /// <summary>Trace one batch of a product.</summary>
    public static StockIntent Batch(Guid productUid, Guid batchUid)
        => new(StockIntentKind.TraceBatch, NavigationDestination.StockBatches, productUid, batchUid);

    /// <summary>Trace one serial — its whole chain, not the unit alone.</summary>
    public static StockIntent Serial(Guid serialUid)
        => new(StockIntentKind.ShowSerial, NavigationDestination.ProductsDevices, serialUid: serialUid);

    /// <summary>Open Serials with the product picker focused — the usual entry.</summary>
    public static StockIntent AddSerials(Guid productUid)
        => new(StockIntentKind.AddSerials, NavigationDestination.ProductsDevices, productUid);

    /// <summary>Open Serials with several lines already on the table — one Receive, one session.</summary>
    public static StockIntent AddSerials(IReadOnlyList<Guid> productUids)
    {
        // Null is rejected before Count is read, so it raises ArgumentNullException rather than
        // NullReferenceException.
        ArgumentNullException.ThrowIfNull(productUids);
        // An empty list throws. Otherwise the first entry also becomes ProductUid, so
        // single-product readers still see a product: a list of three gives ProductUid = the first
        // and ProductUids with all three.
        return productUids.Count == 0
            ? throw new ArgumentException("At least one product must be named.", nameof(productUids))
            : new StockIntent(StockIntentKind.AddSerials, NavigationDestination.ProductsDevices, productUids[0], productUids: productUids.ToArray());
    }

    /// <summary>Edit one product's stocking thresholds.</summary>
    public static StockIntent Levels(Guid productUid)
        => new(StockIntentKind.SetLevels, NavigationDestination.StockReorder, productUid);

    /// <summary>Whether a destination is one of the Stock outputs.</summary>
    public static bool IsStockPage(NavigationDestination destination)
        => destination is NavigationDestination.StockOnHand
            or NavigationDestination.StockAdjustments
            or NavigationDestination.StockCounts
            or NavigationDestination.StockTransfers
            or NavigationDestination.StockBatches
            or NavigationDestination.StockReorder;
}
