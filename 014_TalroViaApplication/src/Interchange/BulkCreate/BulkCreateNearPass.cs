/*
 * Adds an error to the name cell of each row whose name the matcher finds as an existing shop
 * product under different wording. Apply picks eligible rows in order, sends their trimmed names
 * to matcher.FindNear in one batch, and maps each match back to its row. The check comes back
 * unchanged when rows and entries differ in count, no row is eligible, or the lookup is
 * unavailable. Otherwise it returns a copy carrying how many rows were named and whether the cap
 * cut the list short.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// Layers the automatic second decision onto a checked paste: a row whose name is
/// already a shop product under different wording gets an error on its name cell
/// naming that product (see <see cref="BulkCreateNearNames"/>).
/// </summary>
[EditionFeature(Feature.BulkCreate)]
internal static class BulkCreateNearPass
{
    private const int MaximumNames = 5000;

    internal static BulkCreateCheck Apply(
        BulkCreateCheck check,
        IReadOnlyList<BulkCreateEntry> entries,
        BulkCreateExistingMatcher matcher,
        bool withStock,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(matcher);
        // Rows and entries are paired by index, so a count mismatch returns the check untouched.
        if (check.Rows.Count == 0 || check.Rows.Count != entries.Count) return check;

        var eligible = new List<int>();
        var limited = false;
        for (var at = 0; at < entries.Count; at++)
        {
            if (!IsEligible(entries[at], check.Rows[at])) continue;
            // The cap is tested before adding, so limited is set only when another eligible row
            // exists after the 5000th.
            if (eligible.Count == MaximumNames) { limited = true; break; }
            eligible.Add(at);
        }
        if (eligible.Count == 0) return check;

        var result = matcher.FindNear(
            [.. eligible.Select(at => entries[at].Cell("name").Trim())],
            withStock,
            cancellationToken);

        // No answer from the lookup leaves the check as it was.
        if (result.Unavailable) return check;

        var rows = check.Rows.ToList();
        var named = 0;
        for (var position = 0; position < eligible.Count; position++)
        {
            // Match keys are positions in the list of names sent, not row indices;
            // eligible[position] maps them back.
            if (!result.Matches.TryGetValue(position, out var product)) continue;
            var at = eligible[position];
            var verdict = rows[at];
            // Detail carries name, SKU, price, stock and uid; a missing price or stock becomes
            // empty text, and decimals show up to four places in invariant culture.
            rows[at] = verdict with
            {
                Cells = [.. verdict.Cells,
                    new BulkCreateCellVerdict(
                        "name",
                        "bulk-create.near.name-in-shop",
                        BulkCreateCellSeverity.Error,
                        entries[at].Cell("name").Trim(),
                        Detail:
                        [
                            product.Name,
                            product.Sku,
                            product.Price?.ToString(
                                "0.####", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                            product.Stock?.ToString(
                                "0.####", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                            product.Uid.ToString("D", System.Globalization.CultureInfo.InvariantCulture),
                        ])],
            };
            named++;
        }
        return check with { Rows = rows, NearDuplicates = named, NearMatchLimited = limited };
    }

    /// <summary>
    /// A row qualifies when it has no family or is the family head, has no near choice yet, is not
    /// already a duplicate, and has a nonblank name with no error already on it.
    /// </summary>
    private static bool IsEligible(BulkCreateEntry entry, BulkCreateRowVerdict verdict) =>
        (entry.Family is not { IsHead: false })
        && entry.NearChoice == BulkCreateNearChoice.None
        && verdict.Class != BulkCreateRowClass.Duplicate
        && entry.Cell("name").Trim().Length > 0
        && !verdict.Cells.Any(cell =>
            cell.ColumnId == "name" && cell.Severity == BulkCreateCellSeverity.Error);
}
