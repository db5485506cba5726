using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>The outcome of entering a bill.</summary>
/// <param name="Verdict">Whether the command applied, was refused, or was recognised as a replay.</param>
/// <param name="BillUid">The bill, whether newly raised, an existing duplicate, or the replayed command's own bill.</param>
/// <param name="Total">The bill's signed total; negative for a supplier credit note.</param>
/// <param name="ReceiptsValue">The summed value of the receipts it drew on, in cost.</param>
/// <param name="Variance">Bill total minus receipts value, to the minor unit. The store sees this.</param>
/// <param name="Outstanding">What is still owed to the supplier after any payment taken at entry. Signed; negative for a credit note.</param>
/// <param name="DuplicateOfDocumentNumber">The bill number of the bill a <c>Duplicate</c> verdict refused to re-raise. Empty otherwise.</param>
/// <param name="BlockingBillNumber">
/// The bill number of the SAME-supplier bill a <c>ReferenceAlreadyUsed</c> verdict found in the way;
/// the screen reads it to point straight at the duplicate. Empty for every other verdict.
/// </param>
/// <param name="RefusedReceiptUid">
/// The receipt a Refused* verdict refused, named so the screen reads the reason against the right
/// line. Empty for every other verdict. It is the receipt itself, not a position in the supplied
/// list, which the caller of a read-related command never sees.
/// </param>
/// <param name="PaymentUid">The raising bill payment, when the entry carried a payment. Empty otherwise.</param>
/// <param name="PaymentNumber">The payment's named document number, when <c>PaymentUid</c> is set. Empty otherwise.</param>
/// <param name="Replayed">
/// True when the command's action key was already in <c>processed_commands</c>: the bill is the
/// prior one, nothing was written, and <c>Verdict</c> is <c>Applied</c>. Surfaced for audit only;
/// a controller does not branch on it.
/// </param>
/// <param name="AvailableInDrawer">
/// Set only on <c>InsufficientCash</c>: what was left in the named cash drawer, so the screen can
/// say the shortfall in the store's own language.
/// </param>
/// <param name="AvailableInAccount">
/// Set only on <c>InsufficientFunds</c> (and on <c>OverdraftUnavailable</c>): what was left in the
/// named account, so the screen can say the shortfall without re-reading the account.
/// </param>
/// <param name="OverdrawnFrom">
/// Set only on <c>OverdraftRequired</c>: the negative balance the payment would have taken the
/// account to, so the screen can present the placement the store confirms.
/// </param>
[EditionFeature(Feature.Procurement)]
public readonly record struct EnterBillOutcome(
	EnterBillVerdict Verdict,
	System.Guid BillUid,
	string DocumentNumber,
	Money Total,
	Money ReceiptsValue,
	Money Variance,
	Money Outstanding,
	string DuplicateOfDocumentNumber,
	string BlockingBillNumber = "",
	System.Guid RefusedReceiptUid = default,
	System.Guid PaymentUid = default,
	string PaymentNumber = "",
	bool Replayed = false,
	Money? AvailableInDrawer = null,
	Money? AvailableInAccount = null,
	Money? OverdrawnFrom = null)
{
	/// <summary>True when the bill was raised, including the replay of one already raised.</summary>
	public bool Applied => Verdict == EnterBillVerdict.Applied;

	/// <summary>A refused outcome, with the honest zero totals and nothing else.</summary>
	public static EnterBillOutcome Refused(
		EnterBillVerdict verdict, Currency currency,
		System.Guid receiptUid = default, string blockingBillNumber = "") =>
		new EnterBillOutcome(verdict, System.Guid.Empty, string.Empty, Money.Zero(currency),
			Money.Zero(currency), Money.Zero(currency), Money.Zero(currency), string.Empty,
			blockingBillNumber, receiptUid);
}
