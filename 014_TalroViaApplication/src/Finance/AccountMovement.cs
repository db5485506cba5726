using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>
/// One line on a money account's running statement — sales, expenses, returns and
/// deposits all show up here so the till can be read the way an account is read
/// in any other app.
/// </summary>
/// <remarks>
/// <para>
/// For a bank, <see cref="MoneyIn"/> / <see cref="MoneyOut"/> are the credit and
/// debit columns. They read the same way for a till: a sale is money <i>in</i>,
/// an expense is money <i>out</i>.
/// </para>
/// <para>
/// <see cref="BalanceAfter"/> is carried per row rather than recomputed by the UI.
/// </para>
/// </remarks>
public readonly record struct AccountMovement(
	DateTimeOffset When,
	string Description,
	string DocumentNumber,
	Money MoneyIn,
	Money MoneyOut,
	Money BalanceAfter,
	string ActorName,
	bool IsReversal,
	bool IsVoided)
{
	/// <summary>
	/// Where the line came from; defaults to Other, so a row built without setting it never counts
	/// as a staff line.
	/// </summary>
	public AccountMovementSource Source { get; init; } = AccountMovementSource.Other;
	/// <summary>
	/// SourceType and SourceUid are the pair carried in an AccountLineRef to open the source
	/// document; both default to zero and empty when unset.
	/// </summary>
	public int SourceType { get; init; }
	public Guid SourceUid { get; init; }

	/// <summary>When the line belongs to someone—a salary, a commission—
	/// this is them, so what it is <i>for</i> is never just a head.</summary>
	public string Subject { get; init; } = string.Empty;

	/// <summary>The period a staff line covers, when one is known; null otherwise.</summary>
	public DateOnly? PeriodFrom { get; init; }
	/// <summary>
	/// Either end of the period may be null on its own; nothing here checks that PeriodTo falls
	/// after PeriodFrom.
	/// </summary>
	public DateOnly? PeriodTo { get; init; }

	/// <summary>Whether the document the entry points at (sale, invoice, slip) is
	/// linked and can be opened.</summary>
	public bool DocumentIsLinked { get; init; }

	/// <summary>The payslip this settled advance was deducted on, when known.</summary>
	public Guid? PayslipUid { get; init; }

	/// <summary>True for the rows that belong to a staff member rather than to a
	/// till.</summary>
	public bool IsStaffLine => Source is AccountMovementSource.StaffPayment
		or AccountMovementSource.StaffAdvance or AccountMovementSource.StaffLoan;
}
