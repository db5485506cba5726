using TalroVia.Core.Monetary;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

using TalroVia.Domain.Sales;

/// <summary>
/// A manual discount as its two snapshot columns, so every sales store that binds or reads one
/// measures it the same way.
///
/// None is kind 0 and value 0: what a line and a sale had before either column existed is exactly what
/// the migration's own defaults say it was, so backfilling the snapshot with None is true rather than
/// invented. A sale already settled under a SellPermission holder's authority reads back as a discount
/// it took; the override on that settlement is what names the granter.
/// </summary>
internal static class ManualDiscountColumns
{
    /// <summary>
    /// These numbers are the stored kind column; changing them misreads every row already written.
    /// </summary>
    private const int KindNone = 0;
    private const int KindPercentage = 1;
    private const int KindAmount = 2;

    internal static void Bind(sqlite3_stmt statement, int kindIndex, int valueIndex,
        ManualDiscount discount)
    {
        // None is stored as kind 0, value 0, the same pair the column defaults give older rows.
        if (discount.IsNone)
        {
            sqlite3_bind_int(statement, kindIndex, KindNone);
            sqlite3_bind_int64(statement, valueIndex, 0);
            return;
        }

        // The value column holds either a scaled percentage or scaled money units, told apart only
        // by the kind.
        sqlite3_bind_int(statement, kindIndex, discount.IsPercentage ? KindPercentage : KindAmount);
        sqlite3_bind_int64(statement, valueIndex, discount.IsPercentage
            ? discount.ScaledPercentage
            : discount.Amount.ScaledUnits);
    }

    /// <summary>
    /// The currency is not stored; the caller must supply the sale's own, or an amount reads back
    /// in the wrong currency.
    /// </summary>
    internal static ManualDiscount Read(sqlite3_stmt statement, int kindColumn, int valueColumn,
        Currency currency)
    {
        long value = sqlite3_column_int64(statement, valueColumn);

        // Any unknown kind, including 0, reads as None and its value is ignored.
        return sqlite3_column_int(statement, kindColumn) switch
        {
            KindPercentage => ManualDiscount.OfPercentage(value),
            KindAmount => ManualDiscount.OfAmount(Money.FromScaledUnits(value, currency)),
            _ => ManualDiscount.None,
        };
    }
}
