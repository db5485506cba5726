using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Splits report tabs into visible strip and "Altri" popover.
/// The selected tab is kept in view (swapped with the last visible tab
/// when it currently lives in the overflow).
/// </summary>
[EditionFeature(Feature.MultiBranch)]
public sealed record ReportTabSplit(
    IReadOnlyList<ReportTabItem> Visible,
    IReadOnlyList<ReportTabItem> More);

[EditionFeature(Feature.MultiBranch)]
public static class ReportTabOverflow
{
    /// <summary>
    /// When <c>more.Count == 1</c> we keep all tabs visible (no Altri button).
    /// </summary>
    public static ReportTabSplit Split(
        IReadOnlyList<ReportTabItem> all,
        string? selectedKey,
        int visibleCount)
    {
        ArgumentNullException.ThrowIfNull(all);
        // Returns every tab unsplit for a non-positive count, a count covering all tabs, or
        // exactly one tab left over; e.g. 6 tabs with visibleCount 5 stays a single strip.
        if (visibleCount <= 0 || visibleCount >= all.Count || all.Count - visibleCount == 1)
            return new ReportTabSplit(all, []);

        var visible = all.Take(visibleCount).ToList();
        var more = all.Skip(visibleCount).ToList();
        // Ordinal, case-sensitive key match; a null selectedKey matches nothing, so the split
        // stays in original order.
        var selectedMore = more.FirstOrDefault(t =>
            string.Equals(t.Key, selectedKey, StringComparison.Ordinal));
        if (selectedMore is not null)
        {
            // Keep the selected tab on this screen; demote the last
            // visible tab to the overflow so the strip doesn't shift
            // under the eye.
            var last = visible[^1];
            visible[^1] = selectedMore;
            more.Remove(selectedMore);
            // The demoted tab goes first in the overflow, e.g. visible A,B,C with E selected
            // becomes A,B,E and more C,D,F.
            more.Insert(0, last);
        }
        return new ReportTabSplit(visible, more);
    }
}

/// <summary>
/// Joins sub-line pieces with the canonical middle-dot, skipping empty pieces.
/// Every report sub-line uses the same separator.
/// </summary>
[EditionFeature(Feature.MultiBranch)]
public static class ReportMadeLine
{
    private const string Separator = " · ";

    /// <summary>
    /// Null, empty and whitespace-only pieces are dropped, so no doubled separators appear; all
    /// empty gives an empty string.
    /// </summary>
    public static string Join(params string[] parts)
        => string.Join(Separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
}
