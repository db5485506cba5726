using TalroVia.Core.Monetary;

namespace TalroVia.Application.Printing;

/// <summary>
/// A store-credit voucher, the exact sum owed, you can spend minus what is
/// already gone (#fJ-credit-completion) — the paper of a recorded ISSUE
/// (<see cref="IssueStoreCredit"/>). Self-contained like
/// <see cref="FinalisedReceipt"/>: every field is a value, the day-4-months
/// redemption reads nothing live.
/// </summary>
public sealed record FinalisedStoreCreditVoucher(
    string HolderName,
    string HolderPhone,
    Money Amount,
    DateOnly? LastDay,
    string QrPayload);
