using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The words the selection bar shows, given to it by whoever owns the screen
/// the list sits on.
/// </summary>
/// <remarks>
/// The count string is a function because it carries a number.
/// </remarks>
public sealed record ListSelectionText(
    string SelectAll,
    string Deselect,
    Func<int, string> SelectedCount)
{
    /// <summary>
    /// Composes the bar's three texts from a localiser and formatter, so
    /// every screen that puts a bar above a list spells the three words the
    /// same way.
    /// </summary>
    public static ListSelectionText From(ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        // Every screen that builds its texts here shares the same keys, so the three words read
        // alike across screens.
        return new ListSelectionText(
            SelectAll: localiser.Text(TableStringKeys.SelectionAll),
            Deselect: localiser.Text(TableStringKeys.SelectionNone),
            SelectedCount: count => localiser.Text(
                TableStringKeys.SelectionCount,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(count),
                }));
    }
}
