using TalroVia.Core.Documents;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;

namespace TalroVia.Application.Printing;

/// <summary>
/// Everything a document receipt prints, read from one committed finalise.
/// </summary>
/// <remarks>
/// Built from the <see cref="Totals"/> the store returns for the fiscal document id, so a reprint
/// prints the durable fiscal lines.
/// </remarks>
public sealed record FinalisedDocumentReceipt
{
	/// <summary>
	/// Required fields arrive through the constructor and are checked there. The remaining fields
	/// are optional init properties that carry defaults or stay unset.
	/// </summary>
	public FinalisedDocumentReceipt(
		Guid documentUid,
		NumberedDocumentType documentType,
		string businessNumber,
		DateOnly businessDay,
		DocumentTotals totals,
		IReadOnlyList<FinalisedReceiptLine> lines,
		IReadOnlyList<FinalisedReceiptPayment> payments)
	{
		// A null or empty business number throws, and so does a null totals or list. An empty
		// lines or payments list is accepted.
		ArgumentException.ThrowIfNullOrEmpty(businessNumber);
		ArgumentNullException.ThrowIfNull(totals);
		ArgumentNullException.ThrowIfNull(lines);
		ArgumentNullException.ThrowIfNull(payments);

		// A receipt whose decimal totals drift from its own integer ledger would print two
		// different stories about the same document; that drift is a store bug, not a print
		// concern, so it fails at construction.
		totals.Assert();

		DocumentUid = documentUid;
		DocumentType = documentType;
		BusinessNumber = businessNumber;
		BusinessDay = businessDay;
		Totals = totals;
		Lines = lines;
		Payments = payments;
	}

	public Guid DocumentUid { get; }

	public NumberedDocumentType DocumentType { get; }

	public string BusinessNumber { get; }

	public DateOnly BusinessDay { get; }

	public DocumentTotals Totals { get; }

	public IReadOnlyList<FinalisedReceiptLine> Lines { get; }

	public IReadOnlyList<FinalisedReceiptPayment> Payments { get; }

	/// <summary>Correlation reference (e.g. "INV-2026-0042") the customer matches against the book.</summary>
	public string BusinessReference { get; init; } = string.Empty;

	public string CustomerDisplayName { get; init; }

	public DateTimeOffset? IssuedAt { get; init; }

	/// <summary>Operator who finalised the document.</summary>
	public string CashierDisplayName { get; init; }

	public Money? AmountTendered { get; init; }

	public Money? ChangeDue { get; init; }

	public Money? Outstanding { get; init; }

	/// <summary>Labelled discount rows.</summary>
	public Money? InvoiceDiscount { get; init; }

	public Money? GroupDiscount { get; init; }

	public Money? PromotionDiscount { get; init; }

	/// <summary>
	/// Every committed takeback line from the request's <c>TradeIns</c> — adds and returns both,
	/// in committed-line order.
	/// </summary>
	public IReadOnlyList<FinalisedTradeIn> TradeIns { get; init; } = System.Array.Empty<FinalisedTradeIn>();

	public IReadOnlyList<FinalisedPayout> Payouts { get; init; } = System.Array.Empty<FinalisedPayout>();

	/// <summary>The customer group's display name.</summary>
	public string GroupName { get; init; } = string.Empty;

	/// <summary>The group's discount percentage × 10 000 (40.0000 % = 400 000).</summary>
	public long GroupDiscountScaledPercentage { get; init; }

	/// <summary>Set when this row reprints an invoice whose void committed.</summary>
	public bool IsVoided { get; init; }

	/// <summary>Set when this row reprints a bill whose settlement could not commit.</summary>
	public bool IsUnpaidBill { get; init; }

	/// <summary>What No Receipt bought, when this row reprints a committed no-receipt sale.</summary>
	public FinalisedNoReceipt NoReceipt { get; init; }

	public FinalisedReturnedGoods Returned { get; init; }

	public Money? SettledToKhata { get; init; }

	/// <summary>
	/// Unlike TradeIns and Payouts, this has no empty default, so it stays null unless a caller
	/// sets it.
	/// </summary>
	public IReadOnlyList<FinalisedTaxRate> TaxByRate { get; init; }

	public FinalisedStoreCreditVoucher Voucher { get; init; }

	public IReadOnlyList<TalroVia.Application.Customers.StoreCreditVoucherUse> StoreCreditUses { get; init; }
		= System.Array.Empty<TalroVia.Application.Customers.StoreCreditVoucherUse>();

	/// <summary>
	/// Receipts built without a regime read as None rather than inheriting one.
	/// </summary>
	public TaxRegimeState TaxRegime { get; init; } = TaxRegimeState.None;

	/// <summary>
	/// Authority tag built at finalise, carried verbatim so a reprint reads it off the receipt.
	/// </summary>
	public string AuthorityQrPayload { get; init; }

	/// <summary>
	/// True when at least one payment opens the drawer.
	/// </summary>
	public bool OpensDrawer
	{
		get
		{
			IReadOnlyList<FinalisedReceiptPayment> payments = Payments;
			// With no payments this returns false, so the drawer stays shut. A single
			// drawer-opening payment among several is enough to open it.
			return System.Linq.Enumerable.Any(payments, static payment => payment.OpensDrawer);
		}
	}
}
