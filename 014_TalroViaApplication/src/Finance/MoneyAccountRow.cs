using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// One whole tile in the Accounts window — which account it is, its latest
/// balance, the method it sits behind, and the card settlement rule carried on
/// the account.
/// </summary>
public readonly record struct MoneyAccountRow(
	Guid Uid,
	string Name,
	AccountKind Kind,
	string Detail,
	Money Balance,
	DateTimeOffset? LastMovement,
	Guid? MethodUid,
	string MethodName,
	bool UsedAtCounter,
	Guid? SettlesIntoUid,
	AccountStatus Status,
	bool IsCash)
{
	/// <summary>True when the account has never had a movement.</summary>
	public bool IsUntouched => !LastMovement.HasValue;

	/// <summary>Fee shown as typed on the form (<c>2.00</c> = 2%); stored as
	/// hundredths. Two decimal places.</summary>
	public int CardFeeHundredths { get; init; }

	/// <summary>Days a card charge takes to reach the bank; 0 is instant.</summary>
	public int SettleAfterDays { get; init; }

	/// <summary>How a card's takings reach the account it settles into; a new account starts
	/// automatic.</summary>
	public TalroVia.Domain.Finance.CardSettleMode SettleMode { get; init; }
				= TalroVia.Domain.Finance.CardSettleMode.Automatic;
}
