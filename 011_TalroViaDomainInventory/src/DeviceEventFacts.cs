using System.Text;
using System.Text.Json;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;

namespace TalroVia.Domain.Inventory;

// The payload the device events carry.
//
// VARIANT_CHANGED's before / after are { "product": "<hex uid>" } on each side —
// written through VariantChange and read through ReadProduct.
//
// So a field is WRITTEN only when it is set, and a reader tolerant of an ABSENT
// member reads every payload.
[EditionFeature(Feature.InventoryManagement)]
public static class DeviceEventFacts
{
    /// <summary>
    /// The whole snapshot sits at the payload root, with no before / after sides.
    /// </summary>
    public static string Snapshot(Serial unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        using var buffer = new MemoryStream();
        using var writer = new Utf8JsonWriter(buffer);
        WriteSnapshot(writer, unit);
        writer.Flush();
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    public static string Change(Serial before, Serial after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // Both sides go out as full snapshots, so a reader compares the two without knowing which
        // member changed.
        return Write(writer => { writer.WritePropertyName("before"); WriteSnapshot(writer, before); writer.WritePropertyName("after"); WriteSnapshot(writer, after); });
    }

    // VARIANT_CHANGED: before / after are { product } — the OLD and NEW Product uid.
    // `product` is the UID of both sides, and OLD and NEW are told apart by the
    // side, not by the key, so a payload says nothing twice.
    public static string VariantChange(Guid fromProduct, Guid toProduct) =>
        Write(writer =>
        {
            writer.WriteStartObject("before");
            writer.WriteString("product", Hex(fromProduct));
            writer.WriteEndObject();
            writer.WriteStartObject("after");
            writer.WriteString("product", Hex(toProduct));
            writer.WriteEndObject();
        });

    /// <summary>
    /// With no supplier the payload is the empty object {}, and ReadSupplier reads that back as
    /// null.
    /// </summary>
    public static string Supplier(Guid? supplierUid) =>
        Write(writer =>
        {
            if (supplierUid is { } supplier)
                writer.WriteString("supplier", Hex(supplier));
        });

    // A member never written reads as absent.
    public static DeviceEventSnapshot ReadAfter(string json) => ReadSide(json, "after");
    /// <summary>
    /// ReadSide can return null (blank text, bad JSON, a missing or non-object side), so callers
    /// must check for null despite the non-nullable return.
    /// </summary>
    public static DeviceEventSnapshot ReadBefore(string json) => ReadSide(json, "before");

    // The supplier a SERIAL_RECEIVED names — null when none was recorded.
    public static Guid? ReadSupplier(string json) => ReadUid(json, "supplier", null);

    // `side` is the payload member to read — `before` or `after` of the two sides,
    // where there are sides at all — and it is null where the member sits on the
    // payload itself. A payload that lost its member reads as absent (null).
    public static Guid? ReadProduct(string json, string? side) => ReadUid(json, "product", side);

    static Guid? ReadUid(string json, string property, string? side)
    {
        // Blank text never reaches the parser and reads as absent.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var payload = document.RootElement;
            // A side that is present but not an object fails the ValueKind test below and reads as
            // null.
            if (side is not null && !payload.TryGetProperty(side, out payload)) return null;
            // Only 32 hex characters, which is 16 bytes, are decoded; any other length reads as
            // absent rather than throwing.
            return payload.ValueKind is JsonValueKind.Object
                && payload.TryGetProperty(property, out var uid)
                && uid.ValueKind is JsonValueKind.String
                    && uid.GetString() is { Length: 32 } hex
                    ? Uuid7Storage.FromBytes(Convert.FromHexString(hex))
                    : null;
        }
        // A member that is present but malformed is read the same as one that
        // is absent.
        catch (Exception exception) when (exception is JsonException or FormatException) { return null; }
    }

    static DeviceEventSnapshot? ReadSide(string json, string side)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty(side, out var state) || state.ValueKind is not JsonValueKind.Object)
                return null;

            // The stored number is cast back unchecked, so a code that is not a declared
            // DeviceCondition still comes through.
            DeviceCondition? condition = Int(state, "condition") is { } code ? (DeviceCondition)code : null;
            return new(
                condition,
                Long(state, "price"),
                Long(state, "minPrice"),
                Int(state, "battery"),
                Int(state, "cycles"),
                state.TryGetProperty("note", out var note) && note.ValueKind is JsonValueKind.String ? note.GetString() ?? string.Empty : string.Empty,
                state.TryGetProperty("facts", out var bag) ? DeviceFacts.Parse(bag.GetRawText()) : DeviceFacts.Empty);
        }
        // A member that is present but malformed is read the same as one that is
        // absent.
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// GetInt32 throws FormatException on a fractional or out-of-range number, and ReadSide catches
    /// only JsonException.
    /// </summary>
    static int? Int(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.Number ? value.GetInt32() : null;
    static long? Long(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.Number ? value.GetInt64() : null;

    /// <summary>
    /// Unset members are skipped, not written as null, so reading never has to tell null apart from
    /// absent.
    /// </summary>
    static void WriteSnapshot(Utf8JsonWriter writer, Serial unit)
    {
        writer.WriteStartObject();
        if (unit.Condition is { } condition) writer.WriteNumber("condition", (int)condition);
        if (unit.SellingPrice is { } price) writer.WriteNumber("price", price.ScaledUnits);
        if (unit.MinPrice is { } floor) writer.WriteNumber("minPrice", floor.ScaledUnits);
        if (unit.BatteryHealthPercent is { } battery) writer.WriteNumber("battery", battery);
        if (unit.BatteryCycleCount is { } cycles) writer.WriteNumber("cycles", cycles);
        // An empty note is left out, and ReadSide reads a missing note back as the empty string,
        // so both round-trip the same.
        if (unit.ConditionNote.Length > 0) writer.WriteString("note", unit.ConditionNote);
        // `facts` while it has something to say — and embedded as the
        // payload text it is, so it reads back with the same reader.
        var facts = unit.FactsJson;
        // Length over 2 drops "{}" and "[]" and any shorter text. WriteRawValue checks the text is
        // valid JSON and throws if it is not.
        if (facts is not null && facts.Length > 2) { writer.WritePropertyName("facts"); writer.WriteRawValue(facts); }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Every payload is one root object; body writes only members inside it.
    /// </summary>
    static string Write(Action<Utf8JsonWriter> body)
    {
        using var buffer = new MemoryStream();
        using var writer = new Utf8JsonWriter(buffer);
        writer.WriteStartObject();
        body(writer);
        writer.WriteEndObject();
        writer.Flush();
        // The writer must be flushed before ToArray, or the buffered bytes are missing.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// The hex follows Uuid7Storage's byte order, and ReadUid decodes with the same helper, so the
    /// two stay paired.
    /// </summary>
    static string Hex(Guid uid)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);
        return Convert.ToHexStringLower(bytes);
    }
}
