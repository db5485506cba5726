using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The worksheet shape of one report, labelled in the caller's language.
/// </summary>
[EditionFeature(Feature.Reports)]
public static class ReportSheets
{
    /// <param name="text">The report strings in the user's language.</param>
    public static ReportSheet Of(ReportDefinition definition, ReportRange range, IReadOnlyList<ReportColumn> columns, IReadOnlyList<ReportRow> rows, ReportText text, IReadOnlyList<string> notices)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(rows);
        // Sheet name from definition id plus range start, invariant format, e.g.
        // "stock-flow-2024-01-31"; null filter lines or notices become empty lists.
        return new ReportSheet(
            text.Of(definition.NameKey),
            FormattableString.Invariant($"{definition.Id.Value}-{range.From:yyyy-MM-dd}"),
            text.FilterLines ?? [],
            text.GeneratedAt,
            text.GeneratedAtText,
            columns,
            rows,
            notices ?? []);
    }
}
