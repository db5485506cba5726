using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Customers;

/// <summary>
/// One entry in the merged khata book — the single source of truth for what a
/// customer owes the shop and what a supplier is owed. There is one ledger
/// per (tenant, branch, party); there is no "shop-wide" aggregate and no
/// "today's receivables" cache. Every party-impacting
/// event from every module — a sale into credit, a wholesale return, a loan
/// taken, a rent payment, tax paid — appends a row here and updates nothing
/// else.
/// </summary>
/// <remarks>
/// A line is either a <b>debit</b> — the shop gains a claim on the party
/// (a credit sale's gross amount) — or a <b>credit</b> — the claim is
/// released (the customer pays cash, or stock comes back on a return).
/// Attribution — which document, which branch, which user — is recorded
/// alongside the amount. Corrections are modelled as
/// <i>new, corrective entries</i> — the module appending one writes an
/// Adjustment row; nothing here mutates or deletes a row already present.
/// <see cref="Movement"/> is the signed
/// net of the two: positive grows what the shop is owed (a debit), negative
/// grows what the shop owes (a credit).
/// </remarks>
public sealed partial record PartyLedgerEntry(
	Guid Uid,
	Guid PartyUid,
	PartyKind Kind,
	LedgerEntryType EntryType,
	Guid? DocumentUid,
	string? DocumentNumber,
	string? Description,
	Money Debit,
	Money Credit,
	DateTimeOffset OccurredAtUtc,
	Guid BranchUid,
	Guid UserUid)
{
	/// <summary>The net of <see cref="Debit"/> and <see cref="Credit"/> — the one
	///     signed quantity a consumer sums (<see cref="TalroVia.Application.Budget.PartyLedgerProjection.ProjectAsync"/>,
	///     <see cref="TalroVia.Application.Budget.PartyLedgerProjection.ProspectiveAsync"/>,
	///     <see cref="Customers.Services.ICustomerLedgerReader"/>).</summary>
	public Money Movement => Debit - Credit;
}

/// <summary>
/// The merged khata balance at a point in time — one ledger for customers
/// and suppliers alike: <b>customer</b> (the party owes
/// the shop) or <b>supplier</b> (the shop owes the party), read off the
/// party ledger's running balance, never stored ("no
/// "today's receivables" cached aggregate exists"). <see cref="Direction"/>
/// is what the amount answers to: <see cref="BalanceDirection.CustomerOwes"/>
/// / <see cref="BalanceDirection.ShopOwes"/>, or <see cref="BalanceDirection.Settled"/>
/// when collections and payments cancel exactly.
/// </summary>
public readonly record struct LedgerBalance(BalanceDirection Direction, Money Amount)
{
	/// <summary>Classifies a signed net running total (debit is positive):
	///     a positive net means <see cref="BalanceDirection.CustomerOwes"/>
	///     (the amount), a negative one means <see cref="BalanceDirection.ShopOwes"/>
	///     (its negation), zero means <see cref="BalanceDirection.Settled"/>.</summary>
	public static LedgerBalance FromNet(Money net) =>
		net.ScaledUnits switch
		{
			> 0 => new LedgerBalance(BalanceDirection.CustomerOwes, net),
			0 => new LedgerBalance(BalanceDirection.Settled, net),
			_ => new LedgerBalance(BalanceDirection.ShopOwes, -net),
		};

	/// <summary>The amount the party itself still owes — zero when the
	///     shop owes the party instead or the balance is settled.</summary>
	public Money Outstanding =>
		Direction == BalanceDirection.CustomerOwes ? Amount : Money.Zero(Amount.Currency);
}

/// <summary>
/// One row of a <see cref="Khata"/> window: the ledger entry as it was
/// appended, and the running balance as it stood immediately after it
/// applied ("the running party balance"). A consumer renders both —
/// the date/branch/source off <see cref="Entry"/> and the running figure
/// off <see cref="BalanceAfter"/> — without re-deriving either.
/// </summary>
/// <remarks>Field names deliberately avoid the word "amount" — this type has
/// no single amount, only an entry's own debit/credit pair (inside
/// <see cref="Entry"/>, unchanged) and the post-row <see cref="BalanceAfter"/>;
/// naming a member "Amount" would read like a second, redundant money
/// figure alongside <see cref="Khata.Opening"/>/<see cref="Khata.Closing"/>,
/// which are the window's only running balances.</remarks>
public readonly record struct KhataLine(PartyLedgerEntry Entry, LedgerBalance BalanceAfter);

/// <summary>
/// A bounded window of one party's khata (customer or supplier) — the
/// oldest-first lines within the caller's date range, the direction-signed
/// running balance after each one applied, and the balance as it stood
/// before the first of them. A customer ledger and a supplier ledger are the
/// same "khata" now — there is no separate supplier ledger type.
/// </summary>
/// <remarks>
/// A window can start partway through a party's ledger — the rows before it
/// are only ever summed here, returned once as <see cref="Opening"/>,
/// rather than re-walked per call (a windowed read, never
/// an unbounded re-walk of the whole ledger on every redisplay). Each
/// <see cref="KhataLine.BalanceAfter"/> is the running direction-signed
/// total computed during that one walk; a consumer needs only this type —
/// including the returned <see cref="KhataLine.BalanceAfter"/> — rather
/// than re-deriving a per-row balance of its own.
///
/// <see cref="Opening"/> is a <see cref="LedgerBalance"/> — a direction plus
/// its magnitude, not a bare <see cref="Money"/> — because a consumer needs
/// the direction preserved across a supplier statement's running total:
/// a supplier's balance can fall on either side (what the shop owes them,
/// or an overpayment) — <see cref="KhataLine.BalanceAfter"/>
/// is already a <see cref="LedgerBalance"/> for exactly this reason. A
/// customer's running balance is <i>also</i> signed in that sense, so a
/// <see cref="LedgerBalance"/> opening is never wrong for a customer either;
/// it is strictly more expressive than a bare <see cref="Money"/>, not a
/// supplier-specific accommodation.
/// </remarks>
public readonly record struct Khata(
	LedgerBalance Opening,
	IReadOnlyList<KhataLine> Lines,
	LedgerBalance Closing,
	bool Truncated,
	// The manual "other"-only memo lines,
	// NOT <see cref="KhataLine"/>s — a memo is not a ledger entry (the
	// party ledger is unchanged), so a second shape rather than a
	// forced-onto-the-same-type one. <b>Optional, defaulting to
	// null</b> (C#'s optional-parameter rule: it must be the very last
	// parameter, hence last here) so every caller that knows no memos — the
	// projection reads, `PartyStatementReport`'s fixtures — compiles
	// unchanged and means "no memos". A nullable reference type, not a
	// never-null getter: a missing initializer defaults to <c>null</c>,
	// never silently to an empty list.
	IReadOnlyList<KhataMemo>? Memos = null)
{
	/// <summary>
	/// Never-null view of the transaction rows — <see cref="Lines"/> itself
	/// is <c>null</c> on a default instance or when a caller passes none, and
	/// this reads that null as an empty list, the same treatment as
	/// <see cref="Others"/> gives <see cref="Memos"/>.
	/// </summary>
	public IReadOnlyList<KhataLine> Rows => Lines ?? [];

	/// <summary>
	/// Never-null view of the other-lines — <see cref="Memos"/> is
	/// <c>IReadOnlyList&lt;KhataMemo&gt;?</c>; the spec's "'Others' heading
	/// shows only when at least one qualifying memo exists" test reads this
	/// (never the nullable field itself), so a <c>null</c>/empty difference
	/// can never accidentally render an empty "Others" heading.
	/// </summary>
	public IReadOnlyList<KhataMemo> Others => Memos ?? [];
}
