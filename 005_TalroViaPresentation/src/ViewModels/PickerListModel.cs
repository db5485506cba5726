using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One option row, bound per-option.
///
/// Each row is bound to <see cref="PickerOption.Key"/> and kept across
/// every rebuild, so a filter edit moves the rows that remain up or down
/// instead of replacing them.
/// </summary>
public sealed class PickerListRow : INotifyPropertyChanged
{
    private PickerOption option;
    private bool isHighlighted;

    /// <summary>Binds one option; throws on <c>null</c>.</summary>
    public PickerListRow(PickerOption option)
    {
        // A row never holds a null option; every forwarding property reads it without a check.
        ArgumentNullException.ThrowIfNull(option);
        this.option = option;
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The option behind the row. Its key stays put;
    /// <see cref="Adopt"/> is what can change its words.</summary>
    public PickerOption Option => option;

    /// <inheritdoc cref="PickerOption.Title"/>
    public string Title => option.Title;

    /// <inheritdoc cref="PickerOption.Detail"/>
    public string Detail => option.Detail;

    /// <inheritdoc cref="PickerOption.HasDetail"/>
    public bool HasDetail => option.HasDetail;

    /// <inheritdoc cref="PickerOption.IsPlain"/>
    public bool IsPlain => option.IsPlain;

    /// <inheritdoc cref="PickerOption.Initials"/>
    public string Initials => option.Initials;

    /// <inheritdoc cref="PickerOption.HasInitials"/>
    public bool HasInitials => option.HasInitials;

    /// <summary>Whether the option shows a glyph rather than initials.</summary>
    public bool HasGlyph => option.Glyph is not null;

    /// <inheritdoc cref="PickerOption.GlyphSymbol"/>
    public FluentIcons.Common.Symbol GlyphSymbol => option.GlyphSymbol;

    /// <inheritdoc cref="PickerOption.Trailing"/>
    public string Trailing => option.Trailing;

    /// <inheritdoc cref="PickerOption.HasTrailing"/>
    public bool HasTrailing => option.HasTrailing;

    /// <inheritdoc cref="PickerOption.TrailingIsNegative"/>
    public bool TrailingIsNegative => option.TrailingIsNegative;

    /// <inheritdoc cref="PickerOption.Badge"/>
    public string Badge => option.Badge;

    /// <inheritdoc cref="PickerOption.HasBadge"/>
    public bool HasBadge => option.HasBadge;

    /// <inheritdoc cref="PickerOption.BadgeIsPositive"/>
    public bool BadgeIsPositive => option.BadgeIsPositive;

    /// <inheritdoc cref="PickerOption.BadgeIsInfo"/>
    public bool BadgeIsInfo => option.BadgeIsInfo;

    /// <inheritdoc cref="PickerOption.BadgeIsWarn"/>
    public bool BadgeIsWarn => option.BadgeIsWarn;

    /// <summary>True while the keyboard cursor is on this row.</summary>
    public bool IsHighlighted
    {
        get => isHighlighted;

        set
        {
            // Setting the same value raises nothing, so MoveTo can tell every row on each move
            // without flooding the bindings.
            if (isHighlighted == value)
            {
                return;
            }

            isHighlighted = value;
            Raise();
        }
    }

    /// <summary>Takes over a fresh read of this row's option and raises
    /// the words that may have moved. The key is left out: it is what kept
    /// the row alive. Nothing is raised when the two options are equal.</summary>
    internal void Adopt(PickerOption replacement)
    {
        // Equals here is the option's own equality; an equal replacement leaves the row untouched
        // and raises no change.
        if (Equals(option, replacement))
        {
            return;
        }

        option = replacement;
        Raise(nameof(Title));
        Raise(nameof(IsPlain));
        Raise(nameof(Detail));
        Raise(nameof(HasDetail));
        Raise(nameof(Initials));
        Raise(nameof(HasInitials));
        Raise(nameof(HasGlyph));
        Raise(nameof(GlyphSymbol));
        Raise(nameof(Trailing));
        Raise(nameof(HasTrailing));
        Raise(nameof(TrailingIsNegative));
        Raise(nameof(Badge));
        Raise(nameof(HasBadge));
        Raise(nameof(BadgeIsPositive));
        Raise(nameof(BadgeIsInfo));
        Raise(nameof(BadgeIsWarn));
    }

    private void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// What the opened option list binds: the rows, the highlighted one, the
/// no-results row and its actions.
///
/// <see cref="Rows"/> is only replaced through a rebuild.
/// </summary>
public sealed class PickerListModel : INotifyPropertyChanged
{
    /// <summary>The most rows a list is meant to show.</summary>
    public const int MaxRows = 200;

    /// <summary>
    /// Keyed by option key, this lets a rebuild reuse a row object so the view keeps its element
    /// instead of recreating it.
    /// </summary>
    private readonly Dictionary<object, PickerListRow> rowsByKey = new();
    private readonly ObservableCollection<PickerListRow> rows = new();
    /// <summary>
    /// Minus one means no cursor; MoveTo keeps it within -1 and rows.Count - 1.
    /// </summary>
    private int highlightedIndex = -1;
    private bool showNoResults;
    private string noResultsText = string.Empty;
    private string boxName = string.Empty;
    private string actionText = string.Empty;
    private string secondActionText = string.Empty;
    private bool actionOnNoResults;

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when a row is chosen.</summary>
    public event Action<PickerOption>? ChoiceRequested;

    /// <summary>Raised when the no-results row's action is requested.</summary>
    public event Action? ActionRequested;

    /// <summary>Raised when the second action of the no-results row is
    /// requested; see <see cref="ActionRequested"/>.</summary>
    public event Action? SecondActionRequested;

    /// <summary>One row per option.</summary>
    public ObservableCollection<PickerListRow> Rows => rows;

    /// <summary>True when there is at least one row to show; raised when
    /// that changes after a rebuild.</summary>
    public bool HasRows => rows.Count > 0;

    /// <summary>Where the cursor is; -1 for none.</summary>
    public int HighlightedIndex => highlightedIndex;

    /// <summary>The option under the cursor, or null when there is none.</summary>
    public PickerOption? HighlightedOption
    {
        get
        {
            // The cursor can lag behind Rows between a rebuild and MoveTo, so the index is checked
            // against the current count.
            if (highlightedIndex < 0 || highlightedIndex >= rows.Count)
            {
                return null;
            }

            return rows[highlightedIndex].Option;
        }
    }

    /// <summary>True when the no-results row shows.</summary>
    public bool ShowNoResults => showNoResults;

    /// <summary>The words of the no-results row.</summary>
    public string NoResultsText => noResultsText;

    /// <summary>The entity box's noun, for the no-results row's action.</summary>
    public string BoxName => boxName;

    /// <summary>The no-results row's action, already filled in; empty when
    /// there is none.</summary>
    public string ActionText => actionText;

    /// <summary>True when there is an action to show and, when the action
    /// belongs to the no-results row, that row is showing.</summary>
    public bool HasAction => actionText.Length > 0 && (!actionOnNoResults || showNoResults);

    /// <summary>The no-results row's second action, already filled in;
    /// empty when there is none.</summary>
    public string SecondActionText => secondActionText;

    /// <summary>True when the second action shows, under the same rules
    /// as <see cref="HasAction"/>.</summary>
    public bool HasSecondAction => secondActionText.Length > 0 && (!actionOnNoResults || showNoResults);

    /// <summary>Sets whether the actions show only alongside the
    /// no-results row. Raises only on a real change.</summary>
    public void SetActionOnNoResults(bool value)
    {
        // Only the two Has flags depend on this, so only they are raised.
        if (actionOnNoResults == value)
        {
            return;
        }

        actionOnNoResults = value;
        Raise(nameof(HasAction));
        Raise(nameof(HasSecondAction));
    }

    /// <summary>Sets the ready-made label; null reads as empty.</summary>
    public void SetAction(string text)
    {
        // Ordinal comparison: a label differing only in case still counts as a change and is
        // raised.
        string next = text ?? string.Empty;
        if (string.Equals(actionText, next, StringComparison.Ordinal))
        {
            return;
        }

        actionText = next;
        Raise(nameof(ActionText));
        Raise(nameof(HasAction));
    }

    /// <summary>Sets the second action's label; null reads as empty.</summary>
    public void SetSecondAction(string text)
    {
        string next = text ?? string.Empty;
        if (string.Equals(secondActionText, next, StringComparison.Ordinal))
        {
            return;
        }

        secondActionText = next;
        Raise(nameof(SecondActionText));
        Raise(nameof(HasSecondAction));
    }

    /// <summary>Fires <see cref="ActionRequested"/>.</summary>
    public void RequestAction()
    {
        ActionRequested?.Invoke();
    }

    /// <summary>Fires <see cref="SecondActionRequested"/>.</summary>
    public void RequestSecondAction()
    {
        SecondActionRequested?.Invoke();
    }

    /// <summary>Sets both ready-made words, raising only for what changed.</summary>
    public void SetWords(string noResults, string name)
    {
        string nextNoResults = noResults ?? string.Empty;
        string nextName = name ?? string.Empty;

        if (!string.Equals(noResultsText, nextNoResults, StringComparison.Ordinal))
        {
            noResultsText = nextNoResults;
            Raise(nameof(NoResultsText));
        }

        if (!string.Equals(boxName, nextName, StringComparison.Ordinal))
        {
            boxName = nextName;
            Raise(nameof(BoxName));
        }
    }

    /// <summary>Shows or hides the no-results row.</summary>
    public void SetShowNoResults(bool value)
    {
        if (showNoResults == value)
        {
            return;
        }

        showNoResults = value;
        Raise(nameof(ShowNoResults));
        // The Has flags read showNoResults only while actions are tied to the no-results row, so
        // otherwise they cannot have changed.
        if (actionOnNoResults)
        {
            Raise(nameof(HasAction));
            Raise(nameof(HasSecondAction));
        }
    }

    /// <summary>Takes the rebuild's options and lays the cursor: on the
    /// highlighted option when it remains, otherwise on the chosen one,
    /// otherwise on the first row. When the options are the rows already
    /// showing, the rows stay as they are and the cursor only moves if
    /// there was none.</summary>
    public void SetMatches(IReadOnlyList<PickerOption> next, PickerOption? chosen)
    {
        ArgumentNullException.ThrowIfNull(next);

        // An unchanged list keeps the cursor where the user left it; it is only placed when there
        // was none, for example on first open.
        if (SameAsRows(next))
        {
            if (highlightedIndex < 0 && rows.Count > 0)
            {
                // Falls back to the first row when the chosen option is not shown.
                int wanted = IndexOfKey(chosen);
                MoveTo(wanted >= 0 ? wanted : 0);
            }

            return;
        }

        // Read before the rows are replaced, because afterwards the index may point at a different
        // option.
        PickerOption? remembered = HighlightedOption;

        var replacement = new List<PickerListRow>(next.Count);

        // Two options should never share a key. If they do, the second
        // gets a row of its own rather than being folded into the first.
        HashSet<object> seen = new(next.Count);
        foreach (PickerOption option in next)
        {
            // A repeated key gets a fresh, unkept row; handing it the kept one would put the same
            // row object in the list twice.
            replacement.Add(seen.Add(option.Key) ? RowFor(option) : new PickerListRow(option));
        }

        bool hadRows = HasRows;

        // Pruning runs only when the list changed and the map holds more keys than rows shown, so
        // an unchanged rebuild skips the scan.
        if (KeptRowList.Apply(rows, replacement) && rowsByKey.Count > replacement.Count)
        {
            // Drop the kept rows that are no longer shown.
            HashSet<PickerListRow> live = new(replacement);
            // ToList takes the keys first so the dictionary is not changed while it is being
            // enumerated.
            foreach (object abandoned in rowsByKey.Where(pair => !live.Contains(pair.Value)).Select(pair => pair.Key).ToList())
            {
                rowsByKey.Remove(abandoned);
            }
        }

        // Lookup is by key, so a highlighted option whose words changed in the rebuild still keeps
        // the cursor.
        int existing = IndexOfKey(remembered);
        int landing;
        if (existing >= 0)
        {
            landing = existing;
        }
        else
        {
            int wanted = IndexOfKey(chosen);
            // An empty list leaves no cursor: landing is -1.
            landing = wanted >= 0 ? wanted : (rows.Count > 0 ? 0 : -1);
        }

        MoveTo(landing);

        // HasRows is computed, so the change is raised by comparing before and after the rebuild.
        if (hadRows != HasRows)
        {
            Raise(nameof(HasRows));
        }
    }

    /// <summary>Moves the cursor to where a given option now sits.
    /// <paramref name="option"/> may be null; a null or absent option
    /// leaves the cursor where it is.</summary>
    public void PlaceCursorOn(PickerOption? option)
    {
        int wanted = IndexOfKey(option);
        if (wanted >= 0)
        {
            MoveTo(wanted);
        }
    }

    /// <summary>Steps the highlight, clamped to the rows.</summary>
    public void Move(int delta)
    {
        if (rows.Count == 0)
        {
            return;
        }

        // Clamping keeps Move(-1) on the first row and a large step on the last; from no cursor,
        // Move(1) lands on row 0.
        MoveTo(Math.Clamp(highlightedIndex + delta, 0, rows.Count - 1));
    }

    /// <summary>Moves the highlight onto a row; a row not in the list
    /// clears it.</summary>
    public void Highlight(PickerListRow row)
    {
        // IndexOf returns -1 for a row not in the list, which MoveTo turns into no cursor.
        MoveTo(rows.IndexOf(row));
    }

    /// <summary>Requests the chosen row.</summary>
    public void Choose(PickerListRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        ChoiceRequested?.Invoke(row.Option);
    }

    /// <summary>True when the options are the rows already showing, in the
    /// same order.</summary>
    private bool SameAsRows(IReadOnlyList<PickerOption> next)
    {
        if (next.Count != rows.Count)
        {
            return false;
        }

        for (int index = 0; index < next.Count; index++)
        {
            // Reference check first as a fast path; Equals then catches a fresh but equal read of
            // the same options.
            if (!ReferenceEquals(rows[index].Option, next[index])
                && !Equals(rows[index].Option, next[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The row for an option, kept from the rebuild before when
    /// there is one.</summary>
    private PickerListRow RowFor(PickerOption option)
    {
        if (rowsByKey.TryGetValue(option.Key, out PickerListRow? existing))
        {
            // The kept row takes the new words, so the view updates text in place.
            existing.Adopt(option);
            return existing;
        }

        var fresh = new PickerListRow(option);
        rowsByKey[option.Key] = fresh;
        return fresh;
    }

    /// <summary>Where an option's row is, -1 when it has none.</summary>
    private int IndexOfKey(PickerOption? wanted)
    {
        if (wanted is null)
        {
            return -1;
        }

        for (int index = 0; index < rows.Count; index++)
        {
            // Object.Equals on keys, so boxed value keys of equal value match.
            if (Equals(rows[index].Option.Key, wanted.Key))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>Moves the cursor, clamped to the rows, raising only for a
    /// change. Every row is told, because the flag is on the rows rather
    /// than on the model.</summary>
    private void MoveTo(int index)
    {
        // With no rows the cursor is always -1, whatever was asked.
        int next = rows.Count == 0 ? -1 : Math.Clamp(index, -1, rows.Count - 1);

        // Every row is updated even when the index is unchanged, so a row that replaced the
        // highlighted one at the same position gets its flag.
        for (int row = 0; row < rows.Count; row++)
        {
            rows[row].IsHighlighted = row == next;
        }

        if (highlightedIndex == next)
        {
            return;
        }

        highlightedIndex = next;
        Raise(nameof(HighlightedIndex));
    }

    private void Raise(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
