namespace TalroVia.Application.Reporting;

/// <summary>
/// The dimensions a report may be narrowed by, over and above its date range.
/// Every member is optional, and an absent member means
/// <i>all</i> — it does not mean "unknown", and reports do not group a null
/// into the data (which is the failure to avoid).
/// </summary>
public readonly partial record struct ReportFilter(
    ReportRange Range,
    ReportPreset? Preset,
    Guid? BranchUid,
    Guid? LocationUid,
    Guid? RegisterUid,
    Guid? CashierUid,
    Guid? CustomerUid,
    Guid? ProductUid,
    Guid? CategoryUid)
{
    /// <summary>
    /// The customer grouping the buyer sits in, when one is set and the
    /// surface has a customer dimension to narrow. The grouping is a
    /// settable per-designation tag, so the host resolves it to a set of
    /// buyers and the sales source filters by membership — never by
    /// equality to a single customer.
    /// </summary>
    public Guid? CustomerGroupUid { get; init; }

    /// <summary>
    /// The supplier a purchase came from, when one is set and the surface
    /// has a supplier dimension to narrow. A purchase names a supplier by
    /// its uid on the bill and the source filters by exact match — what the
    /// frozen value names is what narrows it.
    /// </summary>
    public Guid? SupplierUid { get; init; }

    /// <summary>
    /// The brand filed on the product sold, when one is set and the surface
    /// has a brand dimension to narrow. The brand is a settable
    /// per-designation tag, so the host lifts it onto the source row at
    /// give-out and the source filters by equality to it — what the frozen
    /// value names, <i>not</i> the brand's live remaining.
    /// </summary>
    public Guid? BrandUid { get; init; }

    /// <summary>
    /// The payment method a bill settled in, when one is set and the
    /// surface has a payment dimension to narrow. Tender is BILL-level: the
    /// host lifts the bill's heading method onto every sale it funds at
    /// give-out — including a return of it, which carries the bill
    /// forward — so the filter keeps or drops a sale exactly as it keeps or
    /// drops the bill's whole selling.
    /// </summary>
    public Guid? PaymentMethodUid { get; init; }

    /// <summary>
    /// The sale kind a sale was — <i>Normal</i> or an internal-use tag —
    /// when the narrowing is set and the surface has a sale-kind dimension
    /// to read. Unlike every uid member above, the kind is not a
    /// master-data reference but a closed outcome: the host lifts the
    /// bill's outcome tag onto each sale at give-out, and the source
    /// filters by equality to it. Absent, every sale counts.
    /// </summary>
    public SaleTypeFilter? SaleType { get; init; }

    /// <summary>
    /// The designation tag an entity carries, when one is set and the
    /// surface has such an axis (the product-and-event surfaces' tag
    /// axis). The tag is a settable designation the host resolves to the
    /// set of carriers and filters by membership — never by equality to a
    /// single carrier. Absent, every product and event counts.
    /// </summary>
    public Guid? TagUid { get; init; }

    /// <summary>
    /// Whether the filter narrows to one cashier's sales, which is reading that person's
    /// performance rather than the shop's.
    /// </summary>
    public bool NarrowsByCashier => CashierUid is not null;

    /// <summary>
    /// An unfiltered report over a single range.
    /// </summary>
    public static ReportFilter Unfiltered(ReportRange range, ReportPreset? preset = null) =>
        new(range, preset, null, null, null, null, null, null, null);

    /// <summary>
    /// The same narrowing, moved onto a different <paramref name="range"/> —
    /// which is what paging a report backwards does.
    /// </summary>
    public ReportFilter Over(ReportRange range, ReportPreset? preset = null) =>
        this with { Range = range, Preset = preset };
}
