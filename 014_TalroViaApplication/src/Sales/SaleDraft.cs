using System.Diagnostics.CodeAnalysis;
using TalroVia.Application.Customers;
using TalroVia.Application.Payments;
using TalroVia.Core.Documents;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// A pure-data POS cart: product lines + authoritative payment composition +
/// scope + customer/cashier/credit identity. The entry's totals and currency are
/// derived from <see cref="Payment"/>; the cart cannot disagree.
/// </summary>
public sealed record SaleDraft
{
    /// <summary>
    /// Product lines only; what is owed and how it is paid come from Payment, not from summing
    /// these lines.
    /// </summary>
    public required IReadOnlyList<SaleDraftLine> Lines { get; init; }

    // The entry's split tender — the SINGLE source of truth for how this document is
    // paid.
    public required PaymentComposition Payment { get; init; }

    // The orchestrator's recomputed totals for THIS cart (independent of anything a client
    // claimed).
    public required DocumentTotals CartTotals { get; init; }
    public required Guid LocationUid { get; init; }
    public required Guid BranchUid { get; init; }
    /// <summary>
    /// Guid.Empty when unset; it only matters together with RegisterSessionRequired and
    /// RegisterSessionOpen.
    /// </summary>
    public Guid RegisterUid { get; init; }
    public Guid SessionUid { get; init; }
    public Guid CustomerUid { get; init; }
    /// <summary>
    /// Empty string rather than null when no name or tax id is given.
    /// </summary>
    public string CustomerName { get; init; } = string.Empty;
    public string CustomerTaxId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to None rather than null, so readers never need a null check.
    /// </summary>
    public CustomerGroupDiscount CustomerGroup { get; init; } = CustomerGroupDiscount.None;
    public int CustomerCreditPeriodDays { get; init; }
    /// <summary>
    /// When null, the due date is left to CustomerCreditPeriodDays; a value here takes the place of
    /// that period.
    /// </summary>
    public DateOnly? CreditDueDateOverride { get; init; }
    public CreditApproval? CreditApproval { get; init; }
    public string CashierName { get; init; } = string.Empty;
    public bool RegisterSessionRequired { get; init; }
    public bool RegisterSessionOpen { get; init; }
    /// <summary>
    /// Defaults to None, so no rounding is applied unless the caller sets a policy.
    /// </summary>
    public RoundOffPolicy RoundOff { get; init; } = RoundOffPolicy.None;
    public ExchangeReturn? Exchange { get; init; }
    public SaleCorrection? Correction { get; init; }
    public SalespersonCredit? Salesperson { get; init; }
    public Guid StoreCreditMethodUid { get; init; }
    /// <summary>
    /// Single-use store-credit vouchers redeemed by this sale.
    /// </summary>
    public IReadOnlyList<Guid> StoreCreditVoucherUids { get; init; } = Array.Empty<Guid>();
    /// <summary>
    /// Passes straight through to the payment, so trade-ins are recorded only on the composition
    /// and cannot be set separately on the cart.
    /// </summary>
    public IReadOnlyList<TradeInSettlement> TradeIns => Payment.TradeIns;

    /// <summary>
    /// Per-voucher amounts a single-use voucher REDEMPTION debited for THIS sale (when
    /// <see cref="StoreCreditVoucherUids"/> is non-empty).
    /// Empty for every other document.
    /// </summary>
    public IReadOnlyList<StoreCreditVoucherUse> StoreCreditVoucherUses { get; init; } = Array.Empty<StoreCreditVoucherUse>();

    /// <summary>
    /// The entry's totals, derived from its composition — never carried independently.
    /// </summary>
    public DocumentTotals Totals => Payment.Totals;

    /// <summary>The entry's currency, taken from its totals.</summary>
    public Currency Currency => Totals.Currency;
}
