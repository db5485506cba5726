using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The audit suffix an overdrawn settlement carries, appended to the counterparty's line.
/// </summary>
internal static class OverdraftAudit
{
    /// <summary>
    /// <c> overdrawn=yes source=till balance_before=1250 balance_after=-1000</c> for a draw from the till, or the
    /// same suffix with <c>account=…</c> in place of <c>source=till</c> otherwise; an empty string when no balance
    /// before the settlement is known.
    /// </summary>
    /// <remarks>
    /// Balances are carried in <b>scaled units</b> (<c>Money.ScaledUnits</c>) rather than major-unit decimals, so
    /// the integer reads the same under every formatter.
    /// </remarks>
    /// <param name="fromDrawer">
    /// <c>true</c> labels the reference <c>source=till</c>; otherwise it reads <c>account=</c> followed by the
    /// <c>N</c>-printed <paramref name="accountUid"/>, or <c>account=cash</c> when there is none.
    /// </param>
    internal static string Suffix(Money? before, Money paid, Guid? accountUid, bool fromDrawer)
    {
        // Without a balance before the settlement there is nothing to report.
        if (before is not { } balance) return string.Empty;

        // The after figure may go below zero; that negative value is what the suffix reports.
        // Example: 1250 before, 2250 paid gives -1000.
        var after = balance.ScaledUnits - paid.ScaledUnits;
        // A drawer draw ignores any account uid; with no uid and no drawer the reference reads
        // account=cash.
        var reference = fromDrawer
            ? "source=till"
            : "account=" + (accountUid is { } account ? account.ToString("N") : "cash");
        // Invariant culture keeps the integers free of group separators under any locale, so the
        // line parses the same everywhere.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $" overdrawn=yes {reference} balance_before={balance.ScaledUnits} balance_after={after}");
    }
}
