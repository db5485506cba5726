/*
 * Holds one immutable snapshot of what a customer-facing screen shows: its kind, the business
 * name, line items, money totals, order and customer details, and optional tender, completion and
 * trade-in sections. Object initializers must set Kind and BusinessName, and a frame can only be
 * varied by a with-expression that creates a new one.
 */
using TalroVia.Core.Documents;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.CustomerDisplay;

[EditionFeature(Feature.CustomerFacingDisplay)]
public sealed record CustomerDisplayFrame
{
    public required CustomerDisplayFrameKind Kind { get; init; }

    public required string BusinessName { get; init; }

    /// <summary>
    /// Text properties with a default here and below start as empty strings, not null.
    /// </summary>
    public string IdleMessage { get; init; } = string.Empty;

    public IReadOnlyList<CustomerDisplayLine> Lines { get; init; } = [];

    /// <summary>
    /// Starts at -1, which no index into Lines can equal, so by default the frame points at no
    /// line.
    /// </summary>
    public int MostRecentLineIndex { get; init; } = -1;

    public DocumentTotals? Totals { get; init; }

    public Money? Subtotal { get; init; }

    public Money? Discounts { get; init; }

    public Money? Tax { get; init; }

    /// <summary>
    /// Defaults to true, so a frame that never sets it reports tax as included.
    /// </summary>
    public bool TaxIncluded { get; init; } = true;

    public Money? Adjustments { get; init; }

    public Money? Savings { get; init; }

    public Money? MrpDiscount { get; init; }

    public int ItemCount { get; init; }

    public string Token { get; init; } = string.Empty;

    public string OrderLabel { get; init; } = string.Empty;

    public string CustomerFirstName { get; init; } = string.Empty;

    public string CustomerMobileLast3 { get; init; } = string.Empty;

    public CustomerDisplayTender? Tender { get; init; }

    public CustomerDisplayCompleted? Completed { get; init; }

    public CustomerDisplayTradeInTaking? TradeInTaking { get; init; }

    public CustomerDisplayTradeIns? TradeIns { get; init; }
}
