using TalroVia.Core.Attributes;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// Everything but the identity, for create/update/archive, including the opening values.
/// </summary>
/// <remarks>
/// Settlement options (fee, settle-after days, the account a collection settles into)
/// <b>only mean something for the channels that carry those fields</b>, so they are optional
/// rather than demanded: a Cash or Bank account has no card fields and omits them.
/// </remarks>
[Contract]
public sealed record SaveAccount(
  Guid Uid, string Name, AccountKind Kind, string AccountNumber, string BankName, string? CounterName = null,
  bool? UsedAtCounter = null, Guid? SettlesIntoUid = null, Money? OpeningBalance = null, DateOnly? OpeningDate = null,
  int? CardFeeHundredths = null, int? SettleAfterDays = null, CardSettleMode? SettleMode = null,
  // Whether takings into this account open the cash drawer.
  bool? OpensDrawer = null);
