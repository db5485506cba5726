/*
 * Turns a sale line's warranty covers into JSON text and back again. Write emits an object with a
 * "covers" array, one object per cover holding its kind as a number, its name, its length, a unit
 * word, its start rule as "sale" or "date", and any start and end dates as yyyy-MM-dd, plus a
 * trimmed "terms" string when it is not blank. Read accepts that object or a bare covers array and
 * rebuilds a SoldWarranty, mapping the unit and rule words back. A malformed shape, a missing
 * field or an unknown unit comes out of Read as a single FormatException.
 */
using System.Text.Json;

namespace TalroVia.Domain.Catalog;

/// <summary>
/// What a shop sold you against, written once at the sale and read back any time after.
/// </summary>
public static class WarrantyCopyJson
{
    /// <summary>
    /// Null when there are no covers, so a line sold without any stores nothing.
    /// </summary>
    public static string? Write(IReadOnlyList<WarrantyCopy> copies, string terms = "")
    {
        ArgumentNullException.ThrowIfNull(copies);
        // An empty list gives null rather than an object with an empty array, and Read turns null
        // or blank text into SoldWarranty.None, so the round trip still ends empty.
        if (copies.Count == 0)
        {
            return null;
        }

        using var stream = new MemoryStream();
        // The writer is disposed at the end of this block, which flushes its buffered output into
        // the stream; reading the stream before then could give partial or empty bytes.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("covers");
            foreach (var copy in copies)
            {
                writer.WriteStartObject();
                writer.WriteNumber("kind", (int)copy.Kind);
                writer.WriteString("name", copy.Name);
                writer.WriteNumber("length", copy.Length);
                writer.WriteString("unit", UnitText(copy.Unit));
                writer.WriteString("rule", copy.StartRule == WarrantyStartRule.FromSale ? "sale" : "date");
                if (copy.StartsOn is { } startsOn)
                {
                    writer.WriteString("starts", startsOn.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                }
                if (copy.Ends is { } endsOn)
                {
                    writer.WriteString("ends", endsOn.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            // Terms that are only whitespace are left out, so Read gives an empty string for them.
            if (terms.Trim().Length > 0)
            {
                writer.WriteString("terms", terms.Trim());
            }
            writer.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    public static SoldWarranty Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return SoldWarranty.None;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A bare array is taken as the covers themselves, with empty terms; for an object, a
            // missing "covers" throws KeyNotFoundException, which the catch below wraps.
            var covers = root.ValueKind == JsonValueKind.Array ? root : root.GetProperty("covers");
            var terms = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("terms", out var t)
                ? t.GetString() ?? string.Empty
                : string.Empty;
            var copies = new List<WarrantyCopy>();
            foreach (var element in covers.EnumerateArray())
            {
                // The number is cast without checking that it is a defined kind.
                var kind = (WarrantyCoverKind)element.GetProperty("kind").GetInt32();
                var name = element.GetProperty("name").GetString() ?? string.Empty;
                var length = element.GetProperty("length").GetInt32();
                var unit = ParseUnit(element.GetProperty("unit").GetString());
                // Any rule text other than "date", including a JSON null, is read as counting from
                // the sale.
                var rule = element.GetProperty("rule").GetString() == "date"
                    ? WarrantyStartRule.FromDate
                    : WarrantyStartRule.FromSale;
                // A date is read only when it is present as a string; an explicit null, or a value
                // of another kind, leaves it null.
                var starts = element.TryGetProperty("starts", out var s) && s.ValueKind == JsonValueKind.String
                    ? DateOnly.ParseExact(s.GetString()!, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                    : (DateOnly?)null;
                var ends = element.TryGetProperty("ends", out var e) && e.ValueKind == JsonValueKind.String
                    ? DateOnly.ParseExact(e.GetString()!, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                    : (DateOnly?)null;
                copies.Add(new WarrantyCopy(kind, name, length, unit, rule, starts, ends));
            }

            return new SoldWarranty(copies, terms);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            // The filter also catches the FormatException from ParseUnit or ParseExact, so a bad
            // unit or date comes out under this message with the original as the inner exception.
            throw new FormatException("A sale line's warranty copy is not the covers it should be.", error);
        }
    }

    /// <summary>
    /// Any unit other than Day or Month is written as "year".
    /// </summary>
    private static string UnitText(WarrantyUnit unit) => unit switch
    {
        WarrantyUnit.Day => "day",
        WarrantyUnit.Month => "month",
        _ => "year",
    };

    private static WarrantyUnit ParseUnit(string? text) => text switch
    {
        "day" => WarrantyUnit.Day,
        "month" => WarrantyUnit.Month,
        "year" => WarrantyUnit.Year,
        _ => throw new FormatException("A warranty copy names a unit this build does not know."),
    };
}
