using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Folds a day's punches into its arrival/departure pairs, one per slot, the way
/// <see cref="DayResolver"/> reads them: per slot the first In and the first Out in the order the
/// store returned them.
/// </summary>
[EditionFeature(Feature.StaffPayManage)]
public static class AttendanceTimes
{
    /// <summary>
    /// The pairs, by slot. A slot whose punches were all taken back (no minute on either side) is
    /// left out, so a discarded pair does not show as an empty one.
    /// </summary>
    public static IReadOnlyList<(int slot, int? inMinute, int? outMinute)> PairsOf(
        IEnumerable<AttendancePunchRecord> punches)
    {
        ArgumentNullException.ThrowIfNull(punches);

        var pairs = new List<(int slot, int? inMinute, int? outMinute)>();
        foreach (var slot in punches.GroupBy(static p => p.Slot).OrderBy(static g => g.Key))
        {
            var inMinute = slot.FirstOrDefault(static p => p.Kind == PunchKind.In)?.Minute;
            var outMinute = slot.FirstOrDefault(static p => p.Kind == PunchKind.Out)?.Minute;
            if (inMinute is null && outMinute is null)
            {
                continue;
            }

            pairs.Add((slot.Key, inMinute, outMinute));
        }

        return pairs;
    }

    /// <summary>
    /// The pairs as audit text, e.g. "pairs=09:00-13:00,14:00-none"; "pairs=none" for a day
    /// with none.
    /// </summary>
    public static string Describe(IEnumerable<(int? inMinute, int? outMinute)> pairs)
    {
        var text = string.Join(",", pairs.Select(static p =>
            StaffPayChecks.Hm(p.inMinute) + "-" + StaffPayChecks.Hm(p.outMinute)));
        return "pairs=" + (text.Length == 0 ? "none" : text);
    }
}
