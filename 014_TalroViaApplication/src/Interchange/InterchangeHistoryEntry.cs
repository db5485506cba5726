/*
 * Turns audit records of data imports and exports into rows for an operations view. Parse accepts
 * only the two interchange actions and an after-value whose first byte is 4, decodes the rest as
 * UTF-8, reads space-separated key=value pairs from the first line, and builds an import, a class
 * export or a table export. Any other shape yields null. The helpers below treat missing or
 * malformed values as absent or zero.
 */
using System.Globalization;
using System.Text;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange;

/// <summary>
/// One row as the operations screen shows it. Built from an audit record's after-value, which
/// for these events is the fingerprint alone: an identity, what the file was, how many rows,
/// and who moved it.
/// </summary>
[EditionFeature(Feature.Interchange)]
public readonly record struct InterchangeHistoryEntry(
    DateTimeOffset At,
    Guid ActorUid,
    InterchangeEventKind Kind,
    DataClass? Class,
    string TableTitle,
    string Format,
    int Created,
    int Skipped,
    int Failed,
    int Rows,
    bool IsTemplate);

[EditionFeature(Feature.Interchange)]
public static class InterchangeAuditText
{
    /// <summary>
    /// Null when the action is not an interchange event, or the fingerprint is not the shape
    /// this build wrote. Unknowable history is skipped by name.
    /// </summary>
    public static InterchangeHistoryEntry? Parse(
        AuditAction action, byte[]? afterValue, DateTimeOffset at, Guid actorUid)
    {
        bool isImport = action == AuditAction.DataImported;
        bool isExport = action == AuditAction.DataExported;
        if (!isImport && !isExport)
        {
            return null;
        }
        // A null value, a one-byte value or one with a different first byte is skipped as an
        // unknown shape rather than thrown on.
        if (afterValue is not { Length: > 1 } || afterValue[0] != 4)
        {
            return null;
        }
        // Only the first line is split into fields; the second line is read whole, so a table
        // title may contain spaces.
        string[] lines = Encoding.UTF8.GetString(afterValue, 1, afterValue.Length - 1).Split('\n');
        var fields = Fields(lines[0]);
        if (isImport)
        {
            // An import whose class is missing or not a defined member is dropped rather than
            // shown with a guessed class.
            return fields.ContainsKey("class") && TryClass(fields, out var imported)
                ? new InterchangeHistoryEntry(
                    at, actorUid, InterchangeEventKind.Import, imported, string.Empty, string.Empty,
                    Number(fields, "created"), Number(fields, "skipped"), Number(fields, "failed"), 0, false)
                : null;
        }
        if (fields.ContainsKey("class") && TryClass(fields, out var exported))
        {
            return new InterchangeHistoryEntry(
                at, actorUid, InterchangeEventKind.Export, exported, string.Empty, string.Empty,
                0, 0, 0, Number(fields, "rows"), fields.TryGetValue("template", out string? t) && t == "True");
        }
        // For example, "table format=csv rows=12" followed by "title=Q3 sales" gives the title "Q3
        // sales", the format "csv" and 12 rows.
        if (lines[0].StartsWith("table ", StringComparison.Ordinal))
        {
            string title = lines.Length > 1 && lines[1].StartsWith("title=", StringComparison.Ordinal)
                ? lines[1]["title=".Length..] : string.Empty;
            return new InterchangeHistoryEntry(
                at, actorUid, InterchangeEventKind.Export, null, title, fields.GetValueOrDefault("format", string.Empty),
                0, 0, 0, Number(fields, "rows"), false);
        }
        return null;
    }

    private static Dictionary<string, string> Fields(string line)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string part in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A check of greater than zero skips tokens without '=', such as the leading "table",
            // and tokens with an empty key; a repeated key keeps its last value.
            int equals = part.IndexOf('=', StringComparison.Ordinal);
            if (equals > 0)
            {
                fields[part[..equals]] = part[(equals + 1)..];
            }
        }
        return fields;
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric strings such as "99", so IsDefined rejects numbers with
    /// no named member; callers check ContainsKey first because the indexer throws on a missing
    /// key.
    /// </summary>
    private static bool TryClass(Dictionary<string, string> fields, out DataClass dataClass) =>
        Enum.TryParse(fields["class"], ignoreCase: false, out dataClass) && Enum.IsDefined(dataClass);

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and group separators, so "-3", "1,000", a missing
    /// field or a value beyond int range all read as 0.
    /// </summary>
    private static int Number(Dictionary<string, string> fields, string name) =>
        fields.TryGetValue(name, out string? n) && int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
            ? value : 0;
}
