using System.Globalization;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>
/// The shared tail every below-zero audit row carries, so <i>overdrawn</i>, <i>which account</i>
/// and <i>before / after</i> are written once, in one place.
/// </summary>
public static class BelowZeroAudit
{
    /// <summary>
    /// " overdrawn=yes account=… balance_before=… balance_after=…". Empty when the audit row
    /// carries no balance to compare.
    /// </summary>
    public static string Suffix(Money? before, Money leaving, string accountKey)
    {
        // With no balance to compare, the suffix is empty, so the audit row carries no overdrawn
        // marker at all.
        if (before is not { } balance)
        {
            return string.Empty;
        }

        // Figures are raw scaled units, not formatted money. For example, a before of 20 and 50
        // leaving gives balance_after=-30.
        var after = balance.ScaledUnits - leaving.ScaledUnits;
        return string.Create(
            CultureInfo.InvariantCulture,
            $" overdrawn=yes account={accountKey} balance_before={balance.ScaledUnits} balance_after={after}");
    }
}
