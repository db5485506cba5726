using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Application.Security;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The base unit the catalog holds for a product — what a stock figure is
/// denominated in when no filter narrows it.
/// </summary>
/// <param name="ProductUid">The product.</param>
/// <param name="BaseUnit">Its unit of measure.</param>
public readonly record struct ProductBaseUnit(Guid ProductUid, Unit BaseUnit);

/// <summary>
/// One location's stock figures as the read side holds them.
/// </summary>
/// <param name="LocationUid">The location.</param>
/// <param name="Valuation">Its on-hand quantity and value.</param>
public readonly record struct LocationStock(Guid LocationUid, StockValuation Valuation);

/// <summary>
/// The ledger explorer's filters.
/// </summary>
/// <param name="ProductUid">Restrict to one product.</param>
/// <param name="LocationUid">Restrict to one location.</param>
/// <param name="FromBusinessDay">The first business day to read, inclusive.</param>
/// <param name="ToBusinessDay">The last business day to read, inclusive.</param>
/// <param name="Reason">Restrict to one movement reason.</param>
/// <param name="SourceUid">Restrict to one source document.</param>
/// <param name="BatchUid">Restrict to one batch.</param>
/// <param name="SerialUid">Restrict to one serial.</param>
public sealed record StockLedgerQuery(
    Guid? ProductUid = null,
    Guid? LocationUid = null,
    DateOnly? FromBusinessDay = null,
    DateOnly? ToBusinessDay = null,
    MovementReason? Reason = null,
    Guid? SourceUid = null,
    Guid? BatchUid = null,
    Guid? SerialUid = null);

/// <summary>
/// One transaction-time reconciliation finding the nightly archive job
/// wrote: a (product, location) the full ledger says
/// should hold a position but no read-side row does, or whose cached figures
/// disagree with it. The cached row is rebuilt the same tick, before the day
/// can be sealed.
/// </summary>
/// <param name="Uid">The finding's own identity.</param>
/// <param name="ProductUid">The product.</param>
/// <param name="LocationUid">The location.</param>
/// <param name="FromLedger">The totals the full ledger rebuild derived.</param>
/// <param name="Cached">The totals cached at pass start.</param>
/// <param name="Trigger">Which pass found it.</param>
/// <param name="IsRebuilt">Whether the cached row was rebuilt (always
/// <see langword="true"/> for a transaction-time finding; an audit pass
/// only reports).</param>
public sealed record StockIntegrityFinding(
    Guid Uid,
    Guid ProductUid,
    Guid LocationUid,
    StockValuation FromLedger,
    StockValuation Cached,
    IntegrityCheckTrigger Trigger,
    bool IsRebuilt);
