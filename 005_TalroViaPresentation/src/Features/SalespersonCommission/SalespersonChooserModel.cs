namespace TalroVia.Presentation.Features.SalespersonCommission;

/// <summary>The menu behind <see cref="SalespersonChooser"/>: who is offered, in the shop's order, which rows
/// a filter leaves visible, which digit picks each of the first nine, and which row is highlighted.</summary>
[global::TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.SalespersonCommission)]
public sealed class SalespersonChooserModel : ViewModels.LocalisedViewModel
{
    public const int DigitCount = 9;

    /// <summary>Terms at least this long may match anywhere inside a name; shorter ones only at the start
    /// of a word.</summary>
    private const System.Int32 InsideLength = 3;

    private readonly TalroVia.Presentation.Localisation.ILocaliser localiser;

    /// <summary>The people offered, in the shop's own order.</summary>
    private System.Collections.Generic.IReadOnlyList<TalroVia.Application.SalespersonCommission.Salesperson> people =
        System.Array.Empty<TalroVia.Application.SalespersonCommission.Salesperson>();

    /// <summary>The uid already on the sale.</summary>
    private System.Guid current;

    /// <summary>The rows by uid, carried over between rebuilds rather than created anew.</summary>
    private readonly System.Collections.Generic.Dictionary<System.Guid, SalespersonRow> kept = new();

    /// <summary>Each offered name folded once, when the offer comes rather than each time a filter is
    /// typed.</summary>
    private readonly System.Collections.Generic.Dictionary<System.Guid, Folded> folded = new();

    /// <summary>Every row the filter leaves visible, in order.</summary>
    private readonly System.Collections.Generic.List<SalespersonRow> visible = new();

    /// <summary>What is typed, as given; compared against <see cref="terms"/>, which is it folded and
    /// split.</summary>
    private System.String filter = string.Empty;
    private System.Collections.Generic.IReadOnlyList<System.String> terms = System.Array.Empty<System.String>();

    /// <summary>Index into the visible rows of the highlighted one, or -1 for none.</summary>
    private System.Int32 highlighted = -1;

    public TalroVia.Presentation.ViewModels.BatchCollection<SalespersonRow> Rows { get; } = new();

    public System.String Title { get; private set; } = string.Empty;

    public System.String FilterPlaceholder { get; private set; } = string.Empty;

    /// <summary>What stands where no row is shown: one sentence when nobody is offered at all, another when
    /// the filter matched nobody.</summary>
    public System.String EmptySentence { get; private set; } = string.Empty;

    public SalespersonChooserModel(TalroVia.Presentation.Localisation.ILocaliser localiser)
    {
        System.ArgumentNullException.ThrowIfNull(localiser);
        this.localiser = localiser;
        Resolve();
    }

    /// <summary>Raised with the chosen person's uid; <see cref="System.Guid.Empty"/> removes the
    /// salesperson.</summary>
    public event System.EventHandler<System.Guid>? Chosen;

    public System.Boolean HasRows => Rows.Count > 0;

    /// <summary>The sentence rather than the list, where nothing stands under the filter.</summary>
    public System.Boolean ShowsEmptySentence => visible.Count == 0;

    /// <summary>The people offered, in the order they were given.</summary>
    public System.Collections.Generic.IReadOnlyList<TalroVia.Application.SalespersonCommission.Salesperson> People => people;

    /// <summary>The uid already on the sale, or <see cref="System.Guid.Empty"/> when none has been chosen.</summary>
    public System.Guid Current => current;

    /// <summary>Whether there is a salesperson on the sale to take away.</summary>
    public System.Boolean CanRemove => current != System.Guid.Empty;

    /// <summary>What is typed, as given.</summary>
    public System.String Filter
    {
        get => filter;
        set
        {
            var next = value ?? string.Empty;
            if (System.String.Equals(filter, next, System.StringComparison.Ordinal))
            {
                return;
            }
            filter = next;
            // Terms are folded and split once per change of filter; Rebuild then compares them
            // against names folded when the roster arrived.
            terms = Setup.SettingsSearchMatcher.Terms(next);
            Rebuild();
            Notify(nameof(Filter));
        }
    }

    /// <summary>Where in the visible rows the highlight sits, or -1.</summary>
    public System.Int32 HighlightedIndex => highlighted;

    public SalespersonRow? HighlightedRow => highlighted >= 0 && highlighted < visible.Count ? visible[highlighted] : null;

    /// <summary>Replaces the offer with this roster, shown in its given order; rows already made for a
    /// person are kept.</summary>
    public void SetPeople(System.Collections.Generic.IReadOnlyList<TalroVia.Application.SalespersonCommission.Salesperson> offered)
    {
        System.ArgumentNullException.ThrowIfNull(offered);
        people = offered;
        // Names are folded again for the whole roster, so a renamed person is matched by their new
        // name and a dropped person leaves no entry behind.
        folded.Clear();
        foreach (TalroVia.Application.SalespersonCommission.Salesperson person in offered)
        {
            var text = Setup.SettingsSearchMatcher.Fold(person.Name);
            folded[person.Uid] = new Folded(text, text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries));
        }
        Rebuild();
    }

    /// <summary>The uid the sale already carries; every kept row is told whether it is that one.</summary>
    public void SetCurrent(System.Guid uid)
    {
        if (current == uid)
        {
            return;
        }
        current = uid;
        // Only kept rows are told; a row made later takes its flag from current when it is created
        // in Rebuild.
        foreach (System.Collections.Generic.KeyValuePair<System.Guid, SalespersonRow> entry in kept)
        {
            (System.Guid person, SalespersonRow row) = entry;
            row.SetCurrent(person == uid);
        }
        Notify(nameof(Current));
        Notify(nameof(CanRemove));
    }

    /// <summary>Clears any filter and highlights the current row, or the first one when the current person
    /// is not shown.</summary>
    public void Open()
    {
        // Setting the filter rebuilds the rows first, so IndexOf below searches the full
        // unfiltered list.
        Filter = string.Empty;
        var index = IndexOf(current);
        MoveTo(index >= 0 ? index : 0);
    }

    /// <summary>Chooses the visible row that shows this digit.</summary>
    public System.Boolean PickNumber(System.Int32 number)
    {
        if (number < 1 || number > DigitCount)
        {
            return false;
        }
        // NumberText is written with the invariant culture in Rebuild, so the key is formed the
        // same way to compare ordinally.
        var text = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        foreach (SalespersonRow row in visible)
        {
            if (System.String.Equals(row.NumberText, text, System.StringComparison.Ordinal))
            {
                Choose(row);
                return true;
            }
        }
        return false;
    }

    public void MoveHighlight(System.Int32 delta)
    {
        if (visible.Count == 0)
        {
            return;
        }
        // With no highlight, moving starts from the first row; the clamp keeps the index in range,
        // so with 5 rows and a highlight on 3, a delta of +4 lands on 4.
        MoveTo(System.Math.Clamp((highlighted < 0 ? 0 : highlighted) + delta, 0, visible.Count - 1));
    }

    /// <summary>Returns false with nothing highlighted.</summary>
    public System.Boolean ChooseHighlighted()
    {
        SalespersonRow? row = HighlightedRow;
        if (row is null)
        {
            return false;
        }
        Choose(row);
        return true;
    }

    public void Choose(SalespersonRow row)
    {
        System.ArgumentNullException.ThrowIfNull(row);
        Chosen?.Invoke(this, row.Uid);
    }

    /// <summary>Chooses having no salesperson; returns false when there is none on the sale.</summary>
    public System.Boolean RemoveCurrent()
    {
        // Nothing is raised when there is nobody to remove, so a listener never hears Empty
        // without a salesperson on the sale.
        if (current == System.Guid.Empty)
        {
            return false;
        }
        Chosen?.Invoke(this, System.Guid.Empty);
        return true;
    }

    protected override void Resolve()
    {
        Title = localiser.Text(Localisation.SalespersonCommissionStringKeys.ChooserTitle);
        FilterPlaceholder = localiser.Text(Localisation.SalespersonCommissionStringKeys.ChooserFilter);
        Rebuild();
    }

    /// <summary>Drops rows for people no longer offered, then lists those the filter leaves, numbering the
    /// first nine in order.</summary>
    private void Rebuild()
    {
        var onOffer = new System.Collections.Generic.HashSet<System.Guid>();
        foreach (System.Guid uid in System.Linq.Enumerable.Select(people, static person => person.Uid))
        {
            onOffer.Add(uid);
        }
        // The stale keys are copied into a list before removal, since the dictionary cannot be
        // changed while its keys are being enumerated.
        foreach (System.Guid hidden in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(kept.Keys, uid => !onOffer.Contains(uid))))
        {
            kept.Remove(hidden);
        }

        var rows = new System.Collections.Generic.List<SalespersonRow>();
        var ordered = 0;
        foreach (TalroVia.Application.SalespersonCommission.Salesperson person in people)
        {
            // With no terms every offered person stays, so an empty or blank filter shows the
            // whole roster.
            if (terms.Count > 0 && !Matches(person.Uid))
            {
                continue;
            }
            if (!kept.TryGetValue(person.Uid, out SalespersonRow? row))
            {
                row = new SalespersonRow(person.Uid, person.Name);
                row.SetCurrent(person.Uid == current);
                kept[person.Uid] = row;
            }
            // Numbers count only the rows that pass the filter, so a match that sits tenth in the
            // roster can still get the digit 1.
            ordered++;
            System.String number = ordered <= DigitCount
                ? ordered.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
            row.SetName(person.Name, AccessibleOf(number, person.Name));
            row.SetNumber(number, AccessibleOf(number, person.Name));
            rows.Add(row);
        }

        // The old highlight is cleared while visible still holds the old rows, because the index
        // means nothing once the list is replaced.
        if (highlighted >= 0 && highlighted < visible.Count)
        {
            visible[highlighted].SetHighlighted(false);
        }
        visible.Clear();
        visible.AddRange(rows);
        Rows.ReplaceAll(rows);
        EmptySentence = localiser.Text(
            people.Count == 0
                ? Localisation.SalespersonCommissionStringKeys.ChooserEmpty
                : Localisation.SalespersonCommissionStringKeys.ChooserNoMatch);
        // The old index is kept and clamped to the new list: a highlight on 7 becomes 2 when three
        // rows remain, and -1 when none do.
        MoveTo(visible.Count == 0 ? -1 : System.Math.Clamp(highlighted, 0, visible.Count - 1));
        Notify(nameof(HasRows));
        Notify(nameof(ShowsEmptySentence));
        Notify(nameof(EmptySentence));
    }

    /// <summary>Number and name together whenever a number is showing; the name alone otherwise.</summary>
    private System.String AccessibleOf(System.String number, System.String name) =>
        number.Length == 0
            ? name
            : localiser.Text(
                Localisation.SalespersonCommissionStringKeys.ChooserRowName,
                new System.Collections.Generic.Dictionary<System.String, System.String>
                {
                    ["number"] = number,
                    ["name"] = name,
                });

    private System.Int32 IndexOf(System.Guid uid)
    {
        for (var i = 0; i < visible.Count; i++)
        {
            if (visible[i].Uid == uid)
            {
                return i;
            }
        }
        return -1;
    }

    private void MoveTo(System.Int32 index)
    {
        // The bounds check comes first because Rebuild may have already cleared the rows or the
        // index may be -1.
        if (highlighted >= 0 && highlighted < visible.Count)
        {
            visible[highlighted].SetHighlighted(false);
        }
        highlighted = index;
        if (highlighted >= 0 && highlighted < visible.Count)
        {
            visible[highlighted].SetHighlighted(true);
        }
        Notify(nameof(HighlightedIndex));
    }

    /// <summary>A person whose name was never folded simply does not match; every term must reach the
    /// name.</summary>
    private System.Boolean Matches(System.Guid uid)
    {
        // Missing folded text means the person was not in the last roster given to SetPeople.
        if (!folded.TryGetValue(uid, out Folded? name))
        {
            return false;
        }
        foreach (System.String term in terms)
        {
            if (!Reaches(name, term))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>A term reaches a name as a substring when it is long enough, otherwise at the start of one of
    /// its words; failing that, when it is a forgivable typo of one of its words.</summary>
    private static System.Boolean Reaches(Folded name, System.String term)
    {
        // Short terms would match too widely inside names, so below three characters a term has to
        // begin a word; "an" matches "Anna" but not "Joan".
        if (term.Length >= InsideLength
            ? name.Text.Contains(term, System.StringComparison.Ordinal)
            : System.Linq.Enumerable.Any(name.Words, word => word.StartsWith(term, System.StringComparison.Ordinal)))
        {
            return true;
        }
        // The typo check is tried only after the exact test fails and works on single words, so a
        // misspelt term must be close to one whole word of the name.
        foreach (System.String word in name.Words)
        {
            if (Application.Catalog.Search.WordTypoMatch.Forgives(term, word))
            {
                return true;
            }
        }
        return false;
    }

    private sealed record Folded(System.String Text, System.String[] Words);
}
