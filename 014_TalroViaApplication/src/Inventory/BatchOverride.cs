/*
 * Writes and reads back the audit value recorded when a sale overrides the suggested lot or allows
 * an expired lot. Fefo and Expiry build a semicolon-separated key=value string behind one of two
 * fixed prefixes. Parse takes the stored bytes, picks the kind from the prefix, splits the rest
 * into fields and rebuilds a BatchOverrideFacts. Both sides must agree on the prefixes, the
 * hyphen-free "N" Guid form and day numbers for dates.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>A parsed override receipt.</summary>
[EditionFeature(Feature.Pharmacy)]
public readonly record struct BatchOverrideFacts(
    BatchOverrideKind Kind,
    Guid ProductUid,
    string ProductName,
    Guid? SuggestedBatchUid,
    DateOnly? SuggestedExpiresOn,
    DateOnly? ExpiredOn);

/// <summary>
/// The two closed prefixes for one audit value and the inverse for the guard projection.
/// </summary>
[EditionFeature(Feature.Pharmacy)]
public static class BatchOverrideAudit
{
    public const string FefoPrefix = "fefo_override;";

    public const string ExpiryPrefix = "expired_sale_allowed;";

    /// <summary>The chosen lot is recorded as a day value, never a second lot-uid copy.</summary>
    public static string Fefo(FefoOverrideAttempt request) =>
        FormattableString.Invariant($"{FefoPrefix}product={request.ProductUid:N};name={request.ProductName};chosen_expires_on={request.ChosenExpiresOn?.DayNumber.ToString(CultureInfo.InvariantCulture) ?? string.Empty};suggested={request.SuggestedBatchUid:N};suggested_expires_on={request.SuggestedExpiresOn.DayNumber}");

    /// <summary>
    /// Expiry receipts carry no suggested lot, so Parse gives null SuggestedBatchUid and
    /// SuggestedExpiresOn for them.
    /// </summary>
    public static string Expiry(ExpiredSaleAttempt request) =>
        FormattableString.Invariant($"{ExpiryPrefix}product={request.ProductUid:N};name={request.ProductName};expired_on={request.ExpiredOn.DayNumber}");

    /// <summary>Receipt facts, or <c>null</c> for another action or a malformed body.</summary>
    public static BatchOverrideFacts? Parse(ReadOnlySpan<byte> afterValue)
    {
        // An empty span, or one holding only the leading byte, has no body to read.
        if (afterValue.Length <= 1)
        {
            return null;
        }

        // The first byte is skipped; only the bytes after it hold the prefixed text.
        var json = Encoding.UTF8.GetString(afterValue[1..]);
        BatchOverrideKind kind;
        if (json.StartsWith(FefoPrefix, StringComparison.Ordinal))
        {
            kind = BatchOverrideKind.Fefo;
        }
        else if (json.StartsWith(ExpiryPrefix, StringComparison.Ordinal))
        {
            kind = BatchOverrideKind.Expiry;
        }
        else
        {
            return null;
        }

        var fields = Fields(json);
        // A missing product, or one not in the 32-hex-digit "N" form that Fefo and Expiry write,
        // rejects the whole receipt.
        if (!fields.TryGetValue("product", out var rawProduct) ||
            !Guid.TryParseExact(rawProduct, "N", out var product))
        {
            return null;
        }

        Guid? suggested = fields.TryGetValue("suggested", out var raw) && Guid.TryParseExact(raw, "N", out var parsed)
            ? parsed
            : null;
        return new BatchOverrideFacts(
            kind,
            product,
            Name(json, kind, fields),
            suggested,
            Day(fields, "suggested_expires_on"),
            Day(fields, "expired_on"));
    }

    private static Dictionary<string, string> Fields(string text)
    {
        Dictionary<string, string> fields = new(StringComparer.Ordinal);
        // Empty segments are dropped, and the leading prefix segment has no '=', so it adds no
        // field.
        foreach (var segment in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = segment.IndexOf('=', StringComparison.Ordinal);
            // A segment starting with '=' has an empty key and is skipped. Only the first '='
            // splits, so values may contain '='. A repeated key keeps its last value.
            if (split > 0)
            {
                fields[segment[..split]] = segment[(split + 1)..];
            }
        }

        return fields;
    }

    /// <summary>
    /// The name is cut from the raw text because a name holding ';' splits into extra segments: for
    /// name=A;B=C the fields give name=A, but this returns A;B=C.
    /// </summary>
    private static string Name(string text, BatchOverrideKind kind, Dictionary<string, string> fields)
    {
        const string marker = ";name=";
        var start = text.IndexOf(marker, StringComparison.Ordinal);
        var next = kind == BatchOverrideKind.Fefo ? ";chosen_expires_on=" : ";expired_on=";
        var end = text.LastIndexOf(next, StringComparison.Ordinal);
        // Taking the last end marker lets the name itself contain it. An end marker that is
        // missing (-1) or sits before the name falls back to the split field.
        if (start < 0 || end < start + marker.Length)
        {
            return fields.GetValueOrDefault("name", string.Empty);
        }

        return text[(start + marker.Length)..end];
    }

    /// <summary>
    /// NumberStyles.None accepts only plain digits, so an empty value, a sign or spaces give null.
    /// </summary>
    private static DateOnly? Day(Dictionary<string, string> fields, string key) =>
        fields.TryGetValue(key, out var raw) && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? DateOnly.FromDayNumber(number)
            : null;
}
