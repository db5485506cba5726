using System;
using System.Globalization;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Finance;

/// <summary>The journal posted when money crosses the till boundary.
///   <para>A cash-in or cash-out is a balanced pair — cash on one side, the account the reason settles
///   into on the other.</para></summary>
public static class CashPostings
{
    /// <summary>Which chart account a reason settles into — the option list stores them '|'-separated,
    ///   as <c>Name=code</c> in <see cref="CashReasons.ListValue"/>. An unset, malformed or unknown code
    ///   falls back to account 1900, so a drifted configuration degrades to the default rather than
    ///   refusing the cashier.</summary>
    public static int AccountFor(string? configured, string reason)
    {
        ArgumentNullException.ThrowIfNull(reason);

        foreach (var candidate in (configured ?? string.Empty).Split(
                     '|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!string.Equals(CashReasons.NameOf(candidate), reason, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The last '=' is used so a reason name that itself contains '=' still splits at the
            // code.
            var equals = candidate.LastIndexOf('=');
            // NumberStyles.None rejects signs, spaces and separators, so only a plain non-negative
            // number counts; the code must also exist in the chart of accounts.
            if (equals < 0
                || !int.TryParse(candidate[(equals + 1)..].Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var code)
                || ChartOfAccounts.Find(code) is null)
            {
                // The first entry whose name matches decides; a bad code there falls back to the
                // default rather than searching for a later duplicate.
                break;
            }

            return code;
        }

        return 1900;
    }

    /// <summary>An empty journal when nothing moved, so callers do not need to special-case it.</summary>
    public static LedgerJournal Movement(
        CashDirection direction,
        Money amount,
        LedgerAccountRef cashAccount,
        LedgerAccountRef counterAccount)
    {
        if (amount.IsZero)
        {
            return new LedgerJournal([]);
        }

        // Cash in debits the cash account and credits the counter account; cash out does the reverse.
        var postings = direction == CashDirection.In
            ? new[] { Debited(cashAccount, amount), Credited(counterAccount, amount) }
            : new[] { Debited(counterAccount, amount), Credited(cashAccount, amount) };

        return new LedgerJournal(postings).Assert(
            direction == CashDirection.In ? "cash in" : "cash out");
    }

    private static LedgerPosting Debited(LedgerAccountRef account, Money amount) =>
        new(account.Code, amount, Money.Zero(amount.Currency), string.Empty, account.Uid);

    private static LedgerPosting Credited(LedgerAccountRef account, Money amount) =>
        new(account.Code, Money.Zero(amount.Currency), amount, string.Empty, account.Uid);
}
