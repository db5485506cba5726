/*
 * Immutable records carry preformatted labels for numbering-series, reset-period, piece, period,
 * gap and restore choices, and NumberingGroupViewModel shows one group of series rows. The group
 * keeps an observable Rows list that Sync reorders in place to match a wanted list. It also keeps
 * a localised Name and CountText, which Resolve recomputes from the localiser. HasRows is
 * computed, so changes reach the view only through the Rows change handler.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using FluentIcons.Common;
using TalroVia.Core.Editions;
using TalroVia.Core.Numbering;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.MultipleNumberingSeries)]
public sealed record NumberingSeriesChoice(Guid Uid, string Label);

[EditionFeature(Feature.MultipleNumberingSeries)]
public sealed record NumberingResetChoice(NumberingResetPeriod Period, string Name);

[EditionFeature(Feature.MultipleNumberingSeries)]
public sealed record NumberingPieceChoice(string Text, string Name, string Word);

[EditionFeature(Feature.MultipleNumberingSeries)]
public sealed record NumberingPeriodChoice(string Label, DateTimeOffset Instant);

[EditionFeature(Feature.MultipleNumberingSeries)]
public sealed record NumberingGapRow(string Numbers, string Count, string Status, string Why, bool IsUnexplained)
{
    /// <summary>
    /// Unexplained gaps are shown with the Danger tone and every other gap with Warn.
    /// </summary>
    public StatusTone Tone => IsUnexplained ? StatusTone.Danger : StatusTone.Warn;
}

[EditionFeature(Feature.MultipleNumberingSeries)]
public sealed class NumberingGroupViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;

    public NumberingGroupViewModel(ILocaliser localiser, NumberingGroup kind)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        this.localiser = localiser;
        Kind = kind;

        // A group that ends up empty has to show it.
        Rows.CollectionChanged += (_, _) => Notify(nameof(HasRows));
        // Both strings get a value before Resolve runs. Rows is already empty here, so the first
        // CountText uses the GroupCountMany key with count "0".
        Name = string.Empty;
        CountText = string.Empty;
        Resolve();
    }

    public NumberingGroup Kind { get; }

    public string Name { get; private set; }

    public ObservableCollection<NumberingSeriesRowViewModel> Rows { get; } = [];

    public string CountText { get; private set; }

    public bool HasRows => Rows.Count > 0;

    /// <summary>Makes the panel's children match what is wanted, in that order.</summary>
    /// <remarks>
    /// Rows that stay are moved rather than torn out and put back, so the
    /// controls showing them keep whatever state they had.
    /// </remarks>
    public void Sync(IReadOnlyList<NumberingSeriesRowViewModel> desired)
    {
        ArgumentNullException.ThrowIfNull(desired);

        // Walking backwards means a removal never shifts an index that is still to be checked. For
        // example, with rows [A,B,C] and desired [C,A], B is removed at index 1 and A stays at
        // index 0.
        for (int index = Rows.Count - 1; index >= 0; index--)
        {
            if (!desired.Contains(Rows[index]))
            {
                Rows.RemoveAt(index);
            }
        }

        // Moves of single rows arrange the whole panel without disturbing the
        // rows' own state.
        for (int position = 0; position < desired.Count; position++)
        {
            // Continuing that example, Rows is now [A,C]. At position 0 the row is A, not C, so C
            // moves from index 1 to index 0, giving [C,A]. Position 1 then matches. A row that is
            // not yet present is inserted at its position instead.
            if (position < Rows.Count && ReferenceEquals(Rows[position], desired[position]))
            {
                continue;
            }

            int current = Rows.IndexOf(desired[position]);
            if (current >= 0)
            {
                Rows.Move(current, position);
            }
            else
            {
                Rows.Insert(position, desired[position]);
            }
        }

        string count = Rows.Count.ToString(CultureInfo.InvariantCulture);
        string countText = localiser.Text(
            Rows.Count == 1 ? SetupNumberingStringKeys.GroupCountOne : SetupNumberingStringKeys.GroupCountMany,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = count });
        // Notification is raised only when the text really changes, so a Sync that leaves the
        // count the same raises no CountText event.
        if (!string.Equals(CountText, countText, StringComparison.Ordinal))
        {
            CountText = countText;
            Notify(nameof(CountText));
        }
    }

    protected override void Resolve()
    {
        // Any kind other than Selling, Buying or StaffAndTill takes the money group's name.
        Name = localiser.Text(Kind switch
        {
            NumberingGroup.Selling => SetupNumberingStringKeys.GroupSelling,
            NumberingGroup.Buying => SetupNumberingStringKeys.GroupBuying,
            NumberingGroup.StaffAndTill => SetupNumberingStringKeys.GroupStaff,
            _ => SetupNumberingStringKeys.GroupMoney,
        });

        // Only exactly one row picks GroupCountOne; zero rows or two or more rows use
        // GroupCountMany. The count is formatted with the invariant culture.
        string count = Rows.Count.ToString(CultureInfo.InvariantCulture);
        CountText = localiser.Text(
            Rows.Count == 1 ? SetupNumberingStringKeys.GroupCountOne : SetupNumberingStringKeys.GroupCountMany,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = count });
    }
}

[EditionFeature(Feature.MultipleNumberingSeries)]
public sealed record NumberingRestoreRow(string Label, string Now, string Shipped);
