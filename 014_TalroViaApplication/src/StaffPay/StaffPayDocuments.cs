using System;

using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The staff-pay module's operations and views, gathered where composition can reach them.
/// </summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed class StaffPayDocuments
{
	/// <summary>Initializes a new instance of the <see cref="StaffPayDocuments"/> class.</summary>
	/// <param name="ledger">The ledger's reader.</param>
	/// <param name="makeAndPay">Makes a payslip and, optionally, pays it.</param>
	/// <param name="payAll">Pays everything currently due in a single posting.</param>
	/// <param name="payLater">Makes payslips without paying them.</param>
	/// <param name="voidPayslip">Takes a payslip back.</param>
	/// <param name="advance">Gives an advance.</param>
	/// <param name="loan">Gives a loan.</param>
	/// <param name="repay">Repays some of a loan outside its instalments.</param>
	/// <param name="instalment">Changes a loan's instalment schedule.</param>
	/// <param name="writeOff">Writes off a petty balance.</param>
	/// <param name="opening">Enters the balances carried in from before.</param>
	/// <param name="list">The day's view.</param>
	/// <param name="estimate">The estimate used while building payslips.</param>
	/// <param name="payslip">The open payslip and its printable copy.</param>
	/// <param name="statement">A person's account over time.</param>
	/// <param name="register">Everything paid, a range at a time.</param>
	/// <param name="documents">The PDF references for a set of payslips.</param>
	public StaffPayDocuments(
		IPayLedgerReader ledger,
		MakePayslipOperation makeAndPay,
		PayEveryoneOperation payAll,
		PayOwedOperation payLater,
		VoidPayslipOperation voidPayslip,
		GiveAdvanceOperation advance,
		GiveLoanOperation loan,
		RepayLoanOperation repay,
		ChangeInstalmentOperation instalment,
		WriteOffOperation writeOff,
		EnterOpeningBalancesOperation opening,
		ViewPayListOperation list,
		ViewPayEstimateOperation estimate,
		ViewPayslipOperation payslip,
		ViewPayStatementOperation statement,
		ViewPayRegisterOperation register,
		ViewPayDocumentRefsOperation documents,
		FinalPayOperation finalPay,
		ViewOpeningStateOperation openingState,
		SharePayslipOperation? sharePayslip = null)
	{
		// Every operation except SharePayslip must be supplied. A missing one fails here, at
		// composition, rather than at the first call that reaches it. SharePayslip is left out
		// because the payslip view can run without sharing wired.
		ArgumentNullException.ThrowIfNull(ledger);
		// Each check is paired with an assignment below. When an operation is added to this class,
		// add both, or a null can slip into a property that callers read without checking.
		ArgumentNullException.ThrowIfNull(makeAndPay);
		ArgumentNullException.ThrowIfNull(payAll);
		ArgumentNullException.ThrowIfNull(payLater);
		ArgumentNullException.ThrowIfNull(voidPayslip);
		ArgumentNullException.ThrowIfNull(advance);
		ArgumentNullException.ThrowIfNull(loan);
		ArgumentNullException.ThrowIfNull(repay);
		ArgumentNullException.ThrowIfNull(instalment);
		ArgumentNullException.ThrowIfNull(writeOff);
		ArgumentNullException.ThrowIfNull(opening);
		ArgumentNullException.ThrowIfNull(list);
		ArgumentNullException.ThrowIfNull(estimate);
		ArgumentNullException.ThrowIfNull(payslip);
		ArgumentNullException.ThrowIfNull(statement);
		ArgumentNullException.ThrowIfNull(register);
		ArgumentNullException.ThrowIfNull(documents);
		ArgumentNullException.ThrowIfNull(finalPay);
		ArgumentNullException.ThrowIfNull(openingState);

		// Assignment starts only after every argument has passed its check. A half-filled instance
		// therefore never exists, even when a later argument is null.
		Ledger = ledger;
		MakeAndPay = makeAndPay;
		PayAll = payAll;
		PayLater = payLater;
		// The property is named Void, while the parameter is voidPayslip. Callers reach the void
		// operation through the property name.
		Void = voidPayslip;
		Advance = advance;
		Loan = loan;
		Repay = repay;
		Instalment = instalment;
		// The parameter writeOff is stored as WriteOffs. Renaming either one changes what callers
		// or the composition root must use.
		WriteOffs = writeOff;
		Opening = opening;
		List = list;
		Estimate = estimate;
		Payslip = payslip;
		Statement = statement;
		Register = register;
		Documents = documents;
		// This may be null. Callers must test SharePayslip before using it, because no operation
		// is put in its place when none is wired.
		SharePayslip = sharePayslip;
		// FinalPay and OpeningState are assigned after SharePayslip even though they come before
		// it in the parameter list. The order has no effect, since every property is get-only and
		// set once here.
		FinalPay = finalPay;
		OpeningState = openingState;
	}

	/// <summary>Gets the shared ledger, for the accounting integration.</summary>
	public IPayLedgerReader Ledger { get; }

	/// <summary>Gets the make-and-pay operation.</summary>
	public MakePayslipOperation MakeAndPay { get; }

	/// <summary>Gets the pay-everyone operation.</summary>
	public PayEveryoneOperation PayAll { get; }

	/// <summary>Gets the make-without-paying operation.</summary>
	public PayOwedOperation PayLater { get; }

	/// <summary>Gets the void operation.</summary>
	public VoidPayslipOperation Void { get; }

	/// <summary>Gets the give-advance operation.</summary>
	public GiveAdvanceOperation Advance { get; }

	/// <summary>Gets the give-loan operation.</summary>
	public GiveLoanOperation Loan { get; }

	/// <summary>Gets the repay operation.</summary>
	public RepayLoanOperation Repay { get; }

	/// <summary>Gets the change-instalments operation.</summary>
	public ChangeInstalmentOperation Instalment { get; }

	/// <summary>Gets the write-off operation.</summary>
	public WriteOffOperation WriteOffs { get; }

	/// <summary>Gets the opening-balances operation.</summary>
	public EnterOpeningBalancesOperation Opening { get; }

	/// <summary>Gets the day's view.</summary>
	public ViewPayListOperation List { get; }

	/// <summary>Gets the payslip estimate.</summary>
	public ViewPayEstimateOperation Estimate { get; }

	/// <summary>Gets the payslip view.</summary>
	public ViewPayslipOperation Payslip { get; }

	/// <summary>Gets the statement view.</summary>
	public ViewPayStatementOperation Statement { get; }

	/// <summary>Gets the register view.</summary>
	public ViewPayRegisterOperation Register { get; }

	/// <summary>Gets the PDF references.</summary>
	public ViewPayDocumentRefsOperation Documents { get; }

	/// <summary>Gets the share-the-slip operation, or <see langword="null"/> when none is wired.</summary>
	public SharePayslipOperation? SharePayslip { get; }

	/// <summary>Gets the operation that closes out a person's employment.</summary>
	public FinalPayOperation FinalPay { get; }

	/// <summary>Gets the view that reports whether the carry-in balances have been entered.</summary>
	public ViewOpeningStateOperation OpeningState { get; }
}
