using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// An account a posting names: its code, and the financial account's uid where there is one.
/// </summary>
public readonly record struct LedgerAccountRef(int Code, Guid? Uid = null)
{
    /// <summary>
    /// A reference with no uid stands for a ledger account and never for a financial account.
    /// </summary>
    public static LedgerAccountRef Of(int code) => new(code, null);

    public static LedgerAccountRef Of(FinancialAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // The uid comes along, so the posting is told apart from a ledger account that shares the
        // same code.
        return new LedgerAccountRef(account.Code, account.Uid);
    }
}
