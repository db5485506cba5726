/*
 * Saves a serial unit's fields as a JSON snapshot before a trade-in changes it, and later turns
 * that snapshot into an update that puts the fields back. Write and RestoreRow must agree on
 * property names and encodings: ids as hyphenated Guid strings, money as scaled integer units, and
 * enums as ints. RestoreRow returns the SQL text plus a binder that fills parameters ?1 to ?16
 * when the statement runs.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sales;

/// <summary>JSON-слепок строки серийной единицы до изменения, чтобы её можно было восстановить.</summary>
[EditionFeature(Feature.Laybyes)]
internal static class TradeInUnitBefore
{
    /// <summary>
    /// Nullable ids, amounts, battery, cycles and condition are left out when null, while note,
    /// facts and costCarriedOver are always written. A null note becomes an empty string, and a
    /// null or empty facts value becomes "{}", so neither of those two comes back as null.
    /// </summary>
    internal static string Write(Serial before)
    {
        ArgumentNullException.ThrowIfNull(before);
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("state", (int)before.State);
            WriteUid(writer, "location", before.LocationUid);
            WriteUid(writer, "soldSaleLine", before.SoldSaleLineUid);
            WriteAmount(writer, "receivedCost", before.ReceivedCost);
            WriteUid(writer, "supplier", before.SupplierUid);
            WriteUid(writer, "receipt", before.ReceiptUid);
            WriteAmount(writer, "sellingPrice", before.SellingPrice);
            if (before.BatteryHealthPercent is { } battery) writer.WriteNumber("battery", battery);
            if (before.BatteryCycleCount is { } cycles) writer.WriteNumber("cycles", cycles);
            writer.WriteString("note", before.ConditionNote ?? string.Empty);
            if (before.Condition is { } condition) writer.WriteNumber("condition", (int)condition);
            WriteAmount(writer, "minPrice", before.MinPrice);
            writer.WriteString("facts", string.IsNullOrEmpty(before.FactsJson) ? "{}" : before.FactsJson);
            WriteAmount(writer, "cost", before.Cost);
            writer.WriteBoolean("costCarriedOver", before.CostCarriedOver);
            writer.WriteEndObject();
        }
        // The writer is disposed first so that its buffered bytes are flushed into the buffer
        // before they are read as UTF-8.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>Обратная сторона Write: JSON-слепок превращается в строку обновления единицы.</summary>
    internal static FinalisationRow RestoreRow(Guid serialUid, string json)
    {
        // A missing property reads back as null and is bound as NULL, so any field that Write
        // omitted is cleared in the row. Only state is required, and GetProperty throws if it is
        // absent.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        int state = root.GetProperty("state").GetInt32();
        Guid? location = ReadUid(root, "location");
        Guid? soldSaleLine = ReadUid(root, "soldSaleLine");
        long? receivedCost = ReadLong(root, "receivedCost");
        Guid? supplier = ReadUid(root, "supplier");
        Guid? receipt = ReadUid(root, "receipt");
        long? sellingPrice = ReadLong(root, "sellingPrice");
        long? battery = ReadLong(root, "battery");
        long? cycles = ReadLong(root, "cycles");
        string note = root.TryGetProperty("note", out var noteProp) ? noteProp.GetString() ?? string.Empty : string.Empty;
        long? condition = ReadLong(root, "condition");
        long? minPrice = ReadLong(root, "minPrice");
        string facts = root.TryGetProperty("facts", out var factsProp) ? factsProp.GetString() ?? "{}" : "{}";
        long? cost = ReadLong(root, "cost");
        // An absent costCarriedOver counts as false, and it is stored as 1 or 0.
        bool carriedOver = root.TryGetProperty("costCarriedOver", out var cco) && cco.GetBoolean();

        // The WHERE clause restores the unit only while it is InStock or ToCheck, as the trade-in left it; in
        // any other state the update changes no row.
        string update = "UPDATE serial SET\n" +
            "  state = ?2, location_uid = ?3, sold_sale_line_uid = ?4,\n" +
            "  received_cost_e4 = ?5, supplier_uid = ?6, receipt_uid = ?7,\n" +
            "  selling_price_e4 = ?8, battery_health_percent = ?9, battery_cycle_count = ?10,\n" +
            "  condition_note = ?11, condition = ?12, min_price_e4 = ?13, facts_json = ?14,\n" +
            "  cost_e4 = ?15, cost_carried_over = ?16\n" +
            FormattableString.Invariant($"WHERE uid = ?1 AND state IN ({(int)SerialState.InStock}, {(int)SerialState.ToCheck});");
        // The binder matches each value to the numbered placeholder at the same position in the
        // SQL, so reordering either side means changing both.
        return new FinalisationRow(update, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, serialUid);
            SQLitePCL.raw.sqlite3_bind_int(statement, 2, state);
            CatalogRead.BindNullableUid(statement, 3, location);
            CatalogRead.BindNullableUid(statement, 4, soldSaleLine);
            BindLong(statement, 5, receivedCost);
            CatalogRead.BindNullableUid(statement, 6, supplier);
            CatalogRead.BindNullableUid(statement, 7, receipt);
            BindLong(statement, 8, sellingPrice);
            BindLong(statement, 9, battery);
            BindLong(statement, 10, cycles);
            SQLitePCL.raw.sqlite3_bind_text(statement, 11, note);
            BindLong(statement, 12, condition);
            BindLong(statement, 13, minPrice);
            SQLitePCL.raw.sqlite3_bind_text(statement, 14, facts);
            BindLong(statement, 15, cost);
            SQLitePCL.raw.sqlite3_bind_int(statement, 16, carriedOver ? 1 : 0);
        });
    }

    private static void WriteUid(Utf8JsonWriter writer, string name, Guid? value)
    {
        // The "D" format gives the hyphenated 36-character form that ReadUid parses with the same
        // format.
        if (value is { } uid) writer.WriteString(name, uid.ToString("D", CultureInfo.InvariantCulture));
    }

    private static void WriteAmount(Utf8JsonWriter writer, string name, Money? value)
    {
        // Only the raw scaled integer is stored: an amount with ScaledUnits 125000 is written as
        // 125000 and rebound unchanged into the matching _e4 column.
        if (value is { } amount) writer.WriteNumber(name, amount.ScaledUnits);
    }

    /// <summary>
    /// A property that is present but is not a string is treated like an absent one and gives null,
    /// while a malformed string makes ParseExact throw.
    /// </summary>
    private static Guid? ReadUid(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? Guid.ParseExact(value.GetString()!, "D") : null;

    /// <summary>
    /// A value that is not a number gives null, and GetInt64 throws for a fractional or
    /// out-of-range number.
    /// </summary>
    private static long? ReadLong(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : null;

    /// <summary>
    /// Null is bound as SQL NULL, not as zero.
    /// </summary>
    private static void BindLong(SQLitePCL.sqlite3_stmt statement, int index, long? value)
    {
        if (value is { } number) SQLitePCL.raw.sqlite3_bind_int64(statement, index, number);
        else SQLitePCL.raw.sqlite3_bind_null(statement, index);
    }
}
