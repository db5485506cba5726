using TalroVia.Application.Numbering;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Which numbers of a series the stored documents hold: every table that records a document's
/// series (<c>series_uid</c>) with its number (<c>series_number</c>, or an integer
/// <c>business_number</c>) and its business day is read for the series the key names, within the
/// query's period, and the numbers are folded into runs that advance by the series' step. The
/// counter saved for the key is the high-water mark. The datastore keeps every document it
/// numbered, so nothing is left to search in an archive.
/// </summary>
public sealed class SqliteNumberingOccupancyStore : INumberingOccupancyStore
{
    private readonly DatastoreWriter writer;
    private readonly INumberingSeriesStore series;

    public SqliteNumberingOccupancyStore(DatastoreWriter writer, INumberingSeriesStore series, Func<BusinessDayCalendar> calendar)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(calendar);
        this.writer = writer;
        this.series = series;
    }

    /// <inheritdoc />
    public NumberingGapScan Scan(NumberingGapQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        var seriesUids = series.List()
            .Where(definition => definition.TryBuildKey(out var key, out _) && key == query.Key)
            .Select(definition => definition.Uid)
            .ToList();
        var (from, toExclusive) = Bounds(query.Period);
        return writer.Read(connection =>
        {
            var numbers = new SortedSet<long>();
            if (seriesUids.Count > 0)
            {
                foreach (var (table, numberColumn) in NumberedTables(connection))
                {
                    var parameters = string.Join(", ", seriesUids.Select((_, index) => "?" + (index + 3).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    var sql = "SELECT DISTINCT " + numberColumn + " FROM " + table
                        + " WHERE " + numberColumn + " IS NOT NULL AND series_uid IN (" + parameters + ")"
                        + " AND (?1 IS NULL OR business_day >= ?1) AND (?2 IS NULL OR business_day < ?2);";
                    foreach (var number in CatalogRead.Many(connection, sql,
                        statement =>
                        {
                            BindDay(statement, 1, from);
                            BindDay(statement, 2, toExclusive);
                            for (var index = 0; index < seriesUids.Count; index++)
                            {
                                SecurityRowStamp.BindUid(statement, index + 3, seriesUids[index]);
                            }
                        },
                        statement => sqlite3_column_int64(statement, 0)))
                    {
                        if (number >= 0)
                        {
                            numbers.Add(number);
                        }
                    }
                }
            }

            var counter = new SqliteNumberingCounterStore(connection, 0).Read(query.Key);
            return new NumberingGapScan(Runs(numbers, Math.Max(1L, query.Step)), counter, [], NumberingArchiveCoverage.Complete);
        });
    }

    /// <summary>The numbers folded into runs: a number one step past the run's last extends it.</summary>
    private static List<NumberingOccupiedRun> Runs(SortedSet<long> numbers, long step)
    {
        var runs = new List<NumberingOccupiedRun>();
        long? first = null, last = null;
        foreach (var number in numbers)
        {
            if (last is { } previous && number - previous == step)
            {
                last = number;
                continue;
            }

            if (first is { } start && last is { } end)
            {
                runs.Add(NumberingOccupiedRun.From(start, end));
            }

            first = number;
            last = number;
        }

        if (first is { } openStart && last is { } openEnd)
        {
            runs.Add(NumberingOccupiedRun.From(openStart, openEnd));
        }

        return runs;
    }

    /// <summary>The business days a period covers: from its first day up to the next reset; a continuous period is unbounded.</summary>
    private static (DateOnly? From, DateOnly? ToExclusive) Bounds(NumberingPeriod period)
    {
        if (period.FirstBusinessDay is not { } first)
        {
            return (null, null);
        }

        return period.Reset switch
        {
            NumberingResetPeriod.Daily => (first, first.AddDays(1)),
            NumberingResetPeriod.Monthly => (first, first.AddMonths(1)),
            NumberingResetPeriod.Annually or NumberingResetPeriod.FinancialYear => (first, first.AddYears(1)),
            _ => (first, null),
        };
    }

    /// <summary>
    /// The tables that number documents by series: those with <c>series_uid</c> and
    /// <c>business_day</c>, and a <c>series_number</c> or an integer <c>business_number</c>.
    /// </summary>
    private static IReadOnlyList<(string Table, string NumberColumn)> NumberedTables(DatastoreConnection connection)
    {
        var columns = CatalogRead.Many(connection, """
            SELECT m.name, c.name, upper(coalesce(c.type, ''))
            FROM sqlite_master m JOIN pragma_table_info(m.name) c
            WHERE m.type = 'table' AND c.name IN ('series_uid', 'business_day', 'series_number', 'business_number')
            ORDER BY m.name;
            """,
            statement => (Table: sqlite3_column_text(statement, 0).utf8_to_string(),
                Column: sqlite3_column_text(statement, 1).utf8_to_string(),
                Type: sqlite3_column_text(statement, 2).utf8_to_string()));
        var tables = new List<(string, string)>();
        foreach (var table in columns.GroupBy(column => column.Table))
        {
            var names = table.ToDictionary(column => column.Column, column => column.Type, StringComparer.Ordinal);
            if (!names.ContainsKey("series_uid") || !names.ContainsKey("business_day"))
            {
                continue;
            }

            if (names.ContainsKey("series_number"))
            {
                tables.Add((table.Key, "series_number"));
            }
            else if (names.TryGetValue("business_number", out var type) && type == "INTEGER")
            {
                tables.Add((table.Key, "business_number"));
            }
        }

        return tables;
    }

    private static void BindDay(SQLitePCL.sqlite3_stmt statement, int index, DateOnly? day)
    {
        if (day is { } value)
        {
            sqlite3_bind_int(statement, index, value.DayNumber);
        }
        else
        {
            sqlite3_bind_null(statement, index);
        }
    }
}
