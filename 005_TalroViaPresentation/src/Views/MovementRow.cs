using System;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A pure view-model for a single statement line.
/// This record holds the formatted text strings, status tones, and sorting keys required
/// for a single movement row in a statement ledger.
/// </summary>
public sealed record MovementRow(
	string When,
	string What,
	string Document,
	string By,
	string MoneyIn,
	string MoneyOut,
	string BalanceAfter,
	bool BalanceAfterIsBelowZero = false,
	bool IsReversal = false,
	bool IsVoided = false,
	string Kind = "",
	StatusTone KindTone = StatusTone.Neutral,
	bool DocumentLinked = false,
	Guid PayslipUid = default,
	DateTimeOffset SortAt = default) : IBrarivanTableRowTint
{
	/// <summary>
	/// Gets a value indicating whether the movement should be colored with a reversal tint.
	/// Defined by the underlying reversal flag, not by <c>Kind</c> being populated — see
	/// <see cref="IBrarivanTableRowTint.IsTinted"/>.
	/// </summary>
	public bool IsTinted => IsReversal;

	/// <summary>
	/// Gets a value indicating whether a kind label should be displayed alongside the narrative.
	/// </summary>
	public bool HasKind => Kind.Length > 0;
}
