using TalroVia.Core.Attributes;

namespace TalroVia.Application.Finance;

/// <summary>Result of a save-account command — the outcome plus the account it produced.</summary>
[Contract]
public readonly record struct AccountOutcome(AccountVerdict Verdict, Guid AccountUid);
