namespace TalroVia.Application.Reporting;

/// <summary>
/// The named report periods (sql/087). <see cref="Custom"/> is the caller's own range.
/// </summary>
public enum ReportPreset
{
    /// <summary>
    /// Numbers are fixed, not ordered by span; Custom sits among them at 6, so new presets take the
    /// next free number.
    /// </summary>
    Today = 1,
    Yesterday = 2,
    ThisWeek = 3,
    ThisMonth = 4,
    PreviousMonth = 5,
    Custom = 6,
    Last7Days = 7,
    Last30Days = 8,
    LastWeek = 9,
    ThisQuarter = 10,
    ThisYear = 11,
    LastYear = 12,
}
