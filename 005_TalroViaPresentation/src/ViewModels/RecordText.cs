namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Keeps the last two pieces of a written instant from being wrapped apart, by joining them with a
/// non-breaking space.
/// </summary>
internal static class RecordText
{
    internal static string KeepTimeTogether(string dateAndTime)
    {
        var gap = dateAndTime.LastIndexOf(' ');
        return gap <= 0
            ? dateAndTime
            : string.Concat(dateAndTime.AsSpan(0, gap), "\u00A0", dateAndTime.AsSpan(gap + 1));
    }
}
