/*
 * Holds a unit's optional facts: three yes/no flags, an IMEI check, and cover start and end dates
 * keyed by name. Check tests a bag against what a device type asks, and what a country asks for
 * PTA, comparing each fact with the unit's earlier bag so that facts left unchanged pass. ToJson
 * writes only the present facts, in ordinal key order, and Parse reads that text back, so equality
 * and hashing are defined by that text. Parse turns a bag with no facts into the shared Empty
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TalroVia.Core.Devices;


namespace TalroVia.Domain.Inventory;

public sealed record DeviceFacts
{
    /// <summary>
    /// The empty defaults use the same ordinal comparer that ToJson sorts by, so an unset bag
    /// reports a count of zero.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DateOnly> EmptyStarts =
        new SortedDictionary<string, DateOnly>(StringComparer.Ordinal);

    private static readonly IReadOnlyDictionary<string, DateOnly> EmptyEnds =
        new SortedDictionary<string, DateOnly>(StringComparer.Ordinal);

    /// <summary>The longest cover key a unit can keep.</summary>
    public const int MaxCoverKeyLength = 60;

    public static DeviceFacts Empty { get; } = new();
    public bool? CarrierLocked { get; init; }
    public bool? PtaApproved { get; init; }
    public bool? LocksCleared { get; init; }
    public ImeiCheck? ImeiChecked { get; init; }
    public IReadOnlyDictionary<string, DateOnly> CoverStarts { get; init; } = EmptyStarts;
    public IReadOnlyDictionary<string, DateOnly> CoverEnds { get; init; } = EmptyEnds;

    /// <summary>
    /// Parse relies on this to hand back Empty for a bag in which every fact is absent.
    /// </summary>
    public bool IsEmpty =>
        CarrierLocked is null && PtaApproved is null && LocksCleared is null &&
        ImeiChecked is null && CoverStarts.Count == 0 && CoverEnds.Count == 0;

    /// <summary>Why this bag of facts is wrong for a unit of that type, if it is.
    /// A fact the type does not ask for is only wrong when it differs from what the unit held before, and
    /// a changed PTA approval is also only wanted in a country that asks for it.</summary>
    public DeviceFactsProblem Check(
        DeviceType type,
        string country,
        DeviceFacts? before = null)
    {
        var spec = DeviceTypes.For(type);
        // With no earlier bag, before?.CarrierLocked is null, so any given value counts as
        // changed. For example, a type that does not ask this fact, with true before and true now,
        // passes, but false now returns CarrierLockNotForType.
        if (CarrierLocked is not null && !spec.Asks(DeviceFactKey.CarrierLocked) &&
            CarrierLocked != before?.CarrierLocked) return DeviceFactsProblem.CarrierLockNotForType;
        // PTA is only checked when it changed. The type is tested before the country, so
        // PtaNotForType wins when both fail.
        if (PtaApproved is not null && PtaApproved != before?.PtaApproved)
        {
            if (!spec.Asks(DeviceFactKey.PtaApproved)) return DeviceFactsProblem.PtaNotForType;
            if (!DeviceFactsPolicy.AsksForPta(country)) return DeviceFactsProblem.PtaNotAskedHere;
        }
        if (LocksCleared is not null && !spec.Asks(DeviceFactKey.LocksCleared) &&
            LocksCleared != before?.LocksCleared) return DeviceFactsProblem.LocksClearedNotForType;
        if (ImeiChecked is not null && !spec.Asks(DeviceFactKey.ImeiCheckedOn) &&
            ImeiChecked != before?.ImeiChecked) return DeviceFactsProblem.ImeiCheckNotForType;
        // SequenceEqual compares pairs in enumeration order, so the whole map counts as unchanged
        // only when both maps list the same keys, in the same order, with the same dates. A null
        // before never counts as unchanged. An unchanged map also skips the key rule, which is
        // non-blank and at most MaxCoverKeyLength characters.
        if (CoverStarts.Count > 0)
        {
            var unchanged = before is not null && CoverStarts.SequenceEqual(before.CoverStarts);
            if (!unchanged && !spec.Asks(DeviceFactKey.CoverStarts)) return DeviceFactsProblem.CoverStartsNotForType;
            if (!unchanged && CoverStarts.Keys.Any(key => string.IsNullOrWhiteSpace(key) || key.Length > MaxCoverKeyLength))
                return DeviceFactsProblem.CoverKeyInvalid;
        }
        if (CoverEnds.Count > 0)
        {
            var unchanged = before is not null && CoverEnds.SequenceEqual(before.CoverEnds);
            if (!unchanged && !spec.Asks(DeviceFactKey.CoverEnds)) return DeviceFactsProblem.CoverEndsNotForType;
            if (!unchanged && CoverEnds.Keys.Any(key => string.IsNullOrWhiteSpace(key) || key.Length > MaxCoverKeyLength))
                return DeviceFactsProblem.CoverKeyInvalid;
        }
        // The checks run in a fixed order, and only the first failure is reported.
        return DeviceFactsProblem.None;
    }

    // Only the facts that are present are written. Keys are written ordinally sorted, so the same facts are
    // the same text wherever they are put. Dates are written as invariant `yyyy-MM-dd`.
    public string ToJson()
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        if (CarrierLocked is { } carrierLocked) writer.WriteBoolean("carrierLocked", carrierLocked);
        if (PtaApproved is { } pta) writer.WriteBoolean("ptaApproved", pta);
        if (LocksCleared is { } locks) writer.WriteBoolean("locksCleared", locks);
        if (ImeiChecked is { } check)
        {
            writer.WriteStartObject("imeiCheckedOn");
            // The check is written as a nested object with the date and the uid in hyphenated "D"
            // form, which is the shape Parse reads back.
            writer.WriteString("on", check.On.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            writer.WriteString("by", check.ByUid.ToString("D", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }
        if (CoverStarts.Count > 0)
        {
            writer.WriteStartObject("coverStarts");
            // Sorting here keeps the output stable even when a caller supplies a dictionary that
            // is not sorted.
            foreach (var (key, date) in CoverStarts.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                writer.WriteString(key, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }
        if (CoverEnds.Count > 0)
        {
            writer.WriteStartObject("coverEnds");
            foreach (var (key, date) in CoverEnds.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                writer.WriteString(key, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
        // The stream is read before the writer is disposed, so the writer must be flushed or the
        // buffered output would be missing.
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Reads a unit's facts back. A value that is not a fact is not quietly replaced by one - it is
    /// an error. An absent or <c>null</c> key is no fact, and a bag without any facts reads as
    /// <see cref="Empty"/>.</summary>
    public static DeviceFacts Parse(string json)
    {
        // Only a blank string or an exact "{}" takes this shortcut. "{ }" is parsed, and it still
        // ends as Empty through IsEmpty.
        if (string.IsNullOrWhiteSpace(json) || json == "{}") return Empty;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new FormatException("A unit's facts are not a JSON object.");
            ImeiCheck? check = null;
            // A missing "on" or "by" makes GetProperty throw KeyNotFoundException, and a
            // non-string value makes GetString throw InvalidOperationException. The catch below
            // wraps both.
            if (Present(root, "imeiCheckedOn", out var checkElement))
                check = new ImeiCheck(
                    DateOnly.ParseExact(checkElement.GetProperty("on").GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Guid.Parse(checkElement.GetProperty("by").GetString()!, CultureInfo.InvariantCulture));
            var starts = new SortedDictionary<string, DateOnly>(StringComparer.Ordinal);
            // A value that is not an object makes EnumerateObject throw. If a name repeats, the
            // later value overwrites the earlier one in the dictionary.
            if (Present(root, "coverStarts", out var startElement))
                foreach (var property in startElement.EnumerateObject())
                    starts[property.Name] = DateOnly.ParseExact(property.Value.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var ends = new SortedDictionary<string, DateOnly>(StringComparer.Ordinal);
            if (Present(root, "coverEnds", out var endElement))
                foreach (var property in endElement.EnumerateObject())
                    ends[property.Name] = DateOnly.ParseExact(property.Value.GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var facts = new DeviceFacts
            {
                CarrierLocked = Flag(root, "carrierLocked"),
                PtaApproved = Flag(root, "ptaApproved"),
                LocksCleared = Flag(root, "locksCleared"),
                ImeiChecked = check,
                CoverStarts = starts,
                CoverEnds = ends
            };
            // Returning the shared instance lets callers compare against Empty.
            return facts.IsEmpty ? Empty : facts;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or NullReferenceException)
        {
            // Each listed failure is rethrown as a single FormatException, with the cause kept as
            // the inner exception.
            throw new FormatException("A unit's facts are not the facts they should be.", ex);
        }
    }

    // Two bags are the same facts when they write the same text.
    public bool Equals(DeviceFacts? other) => other is not null && ToJson() == other.ToJson();

    /// <summary>
    /// The hash comes from the same text that Equals compares, so equal bags hash alike. Each call
    /// serializes the bag again.
    /// </summary>
    public override int GetHashCode() => ToJson().GetHashCode(StringComparison.Ordinal);

    /// <summary>
    /// An absent key or a JSON null gives null. Only a JSON true or false is accepted, so a string
    /// such as "true" throws.
    /// </summary>
    private static bool? Flag(JsonElement root, string name) =>
        Present(root, name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new FormatException("A yes/no fact is neither true nor false.")
            }
            : null;

    // `null` is absence.
    private static bool Present(JsonElement root, string name, out JsonElement element) =>
        root.TryGetProperty(name, out element) && element.ValueKind is not JsonValueKind.Null;
}
