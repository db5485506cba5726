/*
 * Finds, for each product, the promotions already active on it whose days and device limits
 * overlap a proposed promotion window. Product ids are split into chunks, and each chunk gets its
 * own query. In that query, four fixed parameters describe the window and further numbered
 * parameters carry the chunk's ids. Matching rows become PromotionSaveConflict records that carry
 * the promotion's effective end day. Results are appended chunk by chunk, and each chunk is sorted
 * by start day and then by rowid.
 */
using TalroVia.Application.Features.Promotions;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

[EditionFeature(Feature.Discounts)]
internal static class PromotionOverlap
{
    /// <summary>
    /// Limits how many product parameters one statement gets; each chunk adds this many
    /// placeholders on top of the four fixed ones.
    /// </summary>
    private const int ChunkSize = 500;

    // A stopped promotion (state 3) ends the day before it was stopped, unless
    // its saved ends_day comes first; any other promotion runs to its saved
    // ends_day.
    internal const string EffectiveEnd = "(CASE WHEN pr.state = 3 THEN min(pr.ends_day, pr.stopped_day - 1) ELSE pr.ends_day END)";

    // A promotion limited to some devices overlaps another window only if the
    // two share a device. An unlimited promotion (mask 0) or an unlimited
    // window (mask 0) overlaps everything.
    internal static string ConditionsOverlap(string alias, string mask)
        => FormattableString.Invariant($"({alias}.device_conditions = 0 OR {mask} = 0 OR ({alias}.device_conditions & {mask}) <> 0)");

    /// <summary>
    /// Day ranges are inclusive on both ends. For a window of days 10..20, a promotion running
    /// 20..25 conflicts. A promotion saved to end on day 30 but stopped on day 10 has an effective
    /// end of day 9, so it does not conflict. Only promotions in state 2 or 3, that are not
    /// archived and still linked to the product, are considered. A non-null ExcludePromotionUid
    /// drops that promotion from the results.
    /// </summary>
    internal static IReadOnlyList<PromotionSaveConflict> Find(DatastoreConnection connection,
        IReadOnlyCollection<Guid> productUids, PromotionWindow window)
    {
        var conflicts = new List<PromotionSaveConflict>();
        foreach (Guid[] chunk in productUids.Chunk(ChunkSize))
        {
            // Numbering starts at 5 because ?1..?4 are the window parameters; a chunk of three ids
            // yields "?5, ?6, ?7".
            string ids = string.Join(", ", Enumerable.Range(5, chunk.Length).Select(index => FormattableString.Invariant($"?{index}")));
            conflicts.AddRange(CatalogRead.Many(connection,
                FormattableString.Invariant($"""
                    SELECT pp.product_uid, p.name, pr.uid, pr.name, pr.starts_day, {EffectiveEnd}
                    FROM promotion_product pp
                    JOIN promotion pr ON pr.uid = pp.promotion_uid
                    JOIN product p ON p.uid = pp.product_uid
                    WHERE pp.product_uid IN ({ids})
                      AND pp.is_removed = 0
                      AND pr.is_archived = 0
                      AND pr.state IN (2, 3)
                      AND (?1 IS NULL OR pr.uid <> ?1)
                      AND pr.starts_day <= ?3
                      AND {EffectiveEnd} >= ?2
                      AND {ConditionsOverlap("pr", "?4")}
                    ORDER BY pr.starts_day, pr.rowid;
                    """),
                statement =>
                {
                    CatalogRead.BindNullableUid(statement, 1, window.ExcludePromotionUid);
                    // Days are stored and compared as DateOnly day numbers, so the window bounds
                    // are bound the same way.
                    raw.sqlite3_bind_int(statement, 2, window.StartsOn.DayNumber);
                    raw.sqlite3_bind_int(statement, 3, window.EndsOn.DayNumber);
                    raw.sqlite3_bind_int(statement, 4, window.DeviceConditions);
                    for (var index = 0; index < chunk.Length; index++)
                    {
                        // The offset of 5 keeps each id aligned with the placeholder generated for
                        // it above.
                        SecurityRowStamp.BindUid(statement, index + 5, chunk[index]);
                    }
                },
                statement => new PromotionSaveConflict(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), raw.sqlite3_column_text(statement, 1).utf8_to_string()!,
                    new PromotionConflict(Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)),
                        raw.sqlite3_column_text(statement, 3).utf8_to_string()!,
                        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 4)),
                        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 5))))));
        }

        // An empty productUids produces no chunks, so an empty list is returned without querying.
        return conflicts;
    }
}
