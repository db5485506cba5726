using System.Text.Json;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// Writes and reads the <see cref="UnitFactsCopy"/> a sale line carries.
/// </summary>
/// <remarks>
/// <para>
/// <b>It is JSON, not columns — and the omission is the point.</b> Only the answers the
/// seller gave are written, so the document stays sparse.
/// </para>
/// <para>
/// <b>Absence means <em>nothing to say</em>.</b> An unanswered <c>CarrierLocked</c> is
/// not a <c>false</c> written into the line; it is a key that is not there.
/// </para>
/// <para>
/// <b>The keys are short, and stay short.</b> <c>condition</c>/<c>battery</c>/
/// <c>cycles</c>/<c>note</c>/<c>carrierLocked</c>/<c>ptaApproved</c>/<c>codes</c>,
/// codes carrying <c>c</c>/<c>k</c>.
/// </para>
/// <para>
/// An empty copy writes <c>null</c>, not <c>{}</c>, so a column that holds nothing
/// holds <em>NULL</em>.
/// </para>
/// </remarks>
public static class UnitFactsCopyJson
{
    /// <summary>The copy as a JSON object; <c>null</c> for an empty copy.</summary>
    public static string? Write(UnitFactsCopy copy)
    {
        ArgumentNullException.ThrowIfNull(copy);
        // Returning before any writer is made keeps an empty copy as a NULL column rather than
        // "{}".
        if (copy.IsEmpty) return null;

        using var stream = new MemoryStream();
        // The writer is disposed in its own block so it flushes into the stream before the bytes
        // are read.
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();

            // Condition is stored as its number, so renumbering DeviceCondition changes the
            // meaning of stored lines.
            if (copy.Condition is { } condition) json.WriteNumber("condition", (int)condition);
            if (copy.BatteryHealthPercent is { } health) json.WriteNumber("battery", health);
            if (copy.BatteryCycleCount is { } cycles) json.WriteNumber("cycles", cycles);
            // An empty note is left out like any other absent answer, and Read turns a missing
            // note back into an empty string.
            if (copy.Note.Length > 0) json.WriteString("note", copy.Note);
            if (copy.CarrierLocked is { } carrierLocked) json.WriteBoolean("carrierLocked", carrierLocked);
            if (copy.PtaApproved is { } pta) json.WriteBoolean("ptaApproved", pta);

            if (copy.Codes.Count > 0)
            {
                json.WriteStartArray("codes");
                foreach (var entry in copy.Codes)
                {
                    json.WriteStartObject();
                    json.WriteString("c", entry.Code);
                    // Kind is stored as its number; Read drops any code whose number is not a
                    // declared DeviceCodeKind.
                    json.WriteNumber("k", (int)entry.Kind);
                    json.WriteEndObject();
                }
                json.WriteEndArray();
            }

            json.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Reads a copy back; an empty answer is an <em>empty</em> copy, not a fault.</summary>
    public static UnitFactsCopy Read(string? json)
    {
        // Null, empty or blank text reads as an empty copy, the inverse of Write returning null
        // for one.
        if (string.IsNullOrWhiteSpace(json))
            return new UnitFactsCopy(null, null, null, string.Empty, null, null);

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A JSON array or scalar at the root is a format fault, not an empty copy.
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("A sale line's unit facts are not a JSON object.");

            return new UnitFactsCopy(
                Number(root, "condition") is { } condition ? (DeviceCondition)condition : null,
                Number(root, "battery"),
                Number(root, "cycles"),
                root.TryGetProperty("note", out var note) && note.ValueKind == JsonValueKind.String
                    ? note.GetString() ?? string.Empty
                    : string.Empty,
                Flag(root, "carrierLocked"),
                Flag(root, "ptaApproved"),
                CodesOf(root));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            throw new FormatException("A sale line's unit facts are not the facts they should be.", ex);
        }
    }

    private static List<DeviceCode> CodesOf(JsonElement root)
    {
        var result = new List<DeviceCode>();
        // A missing or non-array codes value reads as no codes rather than a fault.
        if (!root.TryGetProperty("codes", out var codes) || codes.ValueKind != JsonValueKind.Array)
            return result;

        foreach (var entry in codes.EnumerateArray())
        {
            // Malformed code entries are skipped one by one, so one bad entry does not lose the
            // others.
            if (entry.ValueKind != JsonValueKind.Object) continue;
            if (!entry.TryGetProperty("c", out var text) || text.ValueKind != JsonValueKind.String)
                continue;

            var value = text.GetString();
            if (value is null or { Length: 0 }) continue;

            // A code with no kind or an undeclared kind is dropped rather than guessed.
            if (Number(entry, "k") is { } kind && Enum.IsDefined(typeof(DeviceCodeKind), kind))
                result.Add(new DeviceCode(value, (DeviceCodeKind)kind));
        }
        return result;
    }

    /// <summary>
    /// A key holding a string or null reads as absent, not as a fault.
    /// </summary>
    private static int? Number(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetInt32()
            : null;

    /// <summary>
    /// Only JSON true and false count; any other value, such as "true" in quotes, reads as
    /// unanswered.
    /// </summary>
    private static bool? Flag(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) ? value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        } : null;
}
