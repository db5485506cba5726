using TalroVia.Application.Alerts;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One alert, ready to show: the severity wash, its glyph and word, the title and count, the story line, the items behind it, and two actions — the one that
/// fixes it, and the one that sets it aside.
/// </summary>
[EditionFeature(Feature.AlertCenter)]
public sealed record AlertCardViewModel(
    string AlertId,
    Guid SubjectUid,
    DateOnly Occurrence,
    AlertSeverity Severity,
    int Count,
    string Glyph,
    string SeverityWord,
    string Title,
    string CountText,
    string Message,
    string ReturnedNote,
    IReadOnlyList<AlertItemLineViewModel> Items,
    string MoreText,
    string ItemsName,
    string OpenLabel,
    ReportIntent Intent,
    bool ShowsOpen,
    string FixLabel,
    bool FixEnabled,
    bool CanMarkSeen,
    string MarkSeenName,
    string CheckAgainName,
    string CheckedAgainNote,
    bool HiddenFromStrip,
    string HideFromStripName)
{
    /// <summary>Whether this alert is pinned — true for critical alerts.</summary>
    public bool IsPinned => Severity == AlertSeverity.Critical;
    /// <summary>
    /// IsPinned tests the same condition, so a critical card is always pinned too; changing what
    /// pins an alert must not quietly change which cards wear the critical wash.
    /// </summary>
    public bool IsCritical => Severity == AlertSeverity.Critical;
    public bool IsWarning => Severity == AlertSeverity.Warning;
    public bool IsInformation => Severity == AlertSeverity.Information;

    /// <summary>Whether there is anywhere to go to act on this.</summary>
    public bool CanOpen => ShowsOpen && Intent.CanOpen;

    /// <summary>Whether there is an action that resolves it.</summary>
    public bool HasFix => FixLabel.Length > 0;

    /// <summary>
    /// Each Has* flag is only a length or count test, so the strings and the item list must never
    /// be null; empty means hidden, and a null would throw here rather than hide the row.
    /// </summary>
    public bool HasCountText => CountText.Length > 0;
    public bool HasItems => Items.Count > 0;
    /// <summary>
    /// MoreText is set apart from Items, so it can show even when the item list is empty.
    /// </summary>
    public bool HasMore => MoreText.Length > 0;
    public bool HasReturnedNote => ReturnedNote.Length > 0;
    public bool HasCheckedAgainNote => CheckedAgainNote.Length > 0;
}
