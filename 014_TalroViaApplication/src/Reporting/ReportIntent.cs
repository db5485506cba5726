namespace TalroVia.Application.Reporting;

/// <summary>
/// Where a drill-down's click goes, and with what context already applied.
/// </summary>
/// <remarks>
/// <para>A drill-down never navigates on its own. It hands the host a
/// <see cref="ReportIntent"/>, and the host decides how to present the
/// result — tabs stacked and never closed, a drill-window, an alert pulsing
/// on the menu bar. The drill lives here, as pure
/// data, so that which report a click leads to, and with what context, is
/// testable with no XAML in the picture; the presentation chrome is
/// deliberately out of scope and a recorded deferral until its reference
/// images land.</para>
///
/// <para>A click that results in no data opens <b>empty</b> — an honest
/// zero, never a promotion and never a synthesised row.
/// Refusing to open is reserved for a click that is not a drill at all, or
/// one whose destination has no report behind it yet.</para>
/// </remarks>
public readonly record struct ReportIntent(ReportTarget Target, ReportFilter Filter)
{
    /// <summary>
    /// A click that drills nowhere — a figure kept only for comparison, or
    /// one computed from master data alone.
    /// </summary>
    public static ReportIntent NotClickable => default;

    /// <summary>
    /// Whether this intent leads anywhere at all.
    /// </summary>
    public bool CanOpen => Target is not ReportTarget.None;

    /// <summary>
    /// The alert this intent was requested by, when it was opened from one
    /// rather than from a drill. Carried so the host can clear exactly the
    /// alert that was acknowledged.
    /// </summary>
    public string? AlertId { get; init; }
}
