using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Reading a sale line's warranty with the unit's installation already
/// applied.
///
/// The warranty is recorded before the unit it covers is known, so its
/// <c>coverStarts</c> days are not anchored yet. When the line's unit
/// carries them, they are anchored here to the sale's day, bounded by the
/// next sale of the same unit that was not voided.
/// </summary>
internal static class SaleLineInstallation
{
    /// <returns>
    /// The sale's business day, the unit's facts where they carry
    /// <c>coverStarts</c>, and the business day of the unit's next sale -
    /// in that order, read from <c>firstColumn</c> onwards by
    /// <see cref="Read"/>.
    /// </returns>
    /// <remarks>
    /// <c>NULL</c> where the line has no unit with such facts, or the unit
    /// has no later sale.
    /// </remarks>
    internal static readonly string Columns = FormattableString.Invariant($"""
        (SELECT own.business_day FROM sale own WHERE own.uid = sale_line.sale_uid),
        (SELECT unit.facts_json FROM serial unit
          WHERE unit.uid = sale_line.serial_uid AND unit.facts_json LIKE '%"coverStarts"%'),
        (SELECT MIN(later.business_day)
           FROM serial unit
           JOIN sale own ON own.uid = sale_line.sale_uid
           JOIN stock_ledger moved ON moved.serial_uid = sale_line.serial_uid
           JOIN sale later ON later.uid = moved.source_uid
          WHERE unit.uid = sale_line.serial_uid
            AND unit.facts_json LIKE '%"coverStarts"%'
            AND moved.source_type = {(int)StockSourceType.Sale}
            AND moved.qty_delta_e6 < 0
            AND later.uid <> own.uid
            AND (later.business_day > own.business_day
                 OR (later.business_day = own.business_day AND later.occurred_at_utc > own.occurred_at_utc))
            AND NOT EXISTS (SELECT 1 FROM void_record vr WHERE vr.sale_uid = later.uid))
        """);

    /// <param name="warrantyJsonColumn">
    /// The column holding the recorded warranty's JSON.
    /// </param>
    /// <param name="warrantyMonthsColumn">
    /// The structured <c>warranty_months</c> column of the same line, read
    /// in the same pass as the JSON so the two can never observe different
    /// versions of the same row.
    /// </param>
    internal static SoldWarranty Read(
        sqlite3_stmt statement,
        int warrantyJsonColumn,
        int warrantyMonthsColumn,
        int firstColumn,
        out bool installed)
    {
        // business_day holds a DateOnly day number, which is decoded here directly.
        var sale = DateOnly.FromDayNumber(sqlite3_column_int(statement, firstColumn));
        string? warrantyJson = sqlite3_column_type(statement, warrantyJsonColumn) == SQLITE_NULL
            ? null
            : sqlite3_column_text(statement, warrantyJsonColumn).utf8_to_string();

        SoldWarranty warranty = WarrantyCopy.OfSaleLine(
            warrantyJson,
            sqlite3_column_type(statement, warrantyMonthsColumn) == SQLITE_NULL
                ? null
                : sqlite3_column_int(statement, warrantyMonthsColumn),
            sale);

        installed = false;

        // The warranty is returned unanchored when it has no covers or when the unit's facts lack
        // coverStarts.
        if (warranty.Covers.Count == 0 || sqlite3_column_type(statement, firstColumn + 1) == SQLITE_NULL)
        {
            return warranty;
        }

        DateOnly? earliestLaterSale = sqlite3_column_type(statement, firstColumn + 2) == SQLITE_NULL
            ? null
            : DateOnly.FromDayNumber(sqlite3_column_int(statement, firstColumn + 2));

        DeviceFacts facts;

        try
        {
            facts = DeviceFacts.Parse(sqlite3_column_text(statement, firstColumn + 1).utf8_to_string());
        }
        catch (FormatException)
        {
            return warranty;
        }

        SoldWarranty installedWarranty = warranty.WithInstallationDays(
            facts.CoverStarts,
            sale,
            earliestLaterSale);

        // installed relies on WithInstallationDays returning the same instance when it changes
        // nothing, so reference inequality marks an actual change.
        installed = !ReferenceEquals(installedWarranty, warranty);
        return installedWarranty;
    }
}
