using System.Collections.ObjectModel;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The variant dialogue's list, kept on its own so the part that has to be exactly right —
/// what is drawn, what a digit reads, and which rows stand ticked — is testable without the
/// whole sale around it.
///
/// <see cref="Shown"/> is <see cref="Choices"/> filtered, not a list of its own, so what is
/// drawn cannot drift from what was built.
/// </summary>
[EditionFeature(Feature.SalesCore)]
public sealed partial class VariantChoiceList
{
    /// <summary>
    /// Nine, because the digit keys 1 to 9 are all a badge can name.
    /// </summary>
    public const int MaxDigits = 9;

    private readonly Action<VariantChoiceChange> changed;
    private string filter = string.Empty;

    /// <summary>Every choice the list was built with — what is actually ticked is held here.</summary>
    public ObservableCollection<VariantChoiceViewModel> Choices
    {
        get;
    } = new();

    /// <summary>What is drawn — <see cref="Choices"/> filtered by the host's text.</summary>
    public ObservableCollection<VariantChoiceViewModel> Shown
    {
        get;
    } = new();

    public VariantChoiceList(Action<VariantChoiceChange> changed)
    {
        ArgumentNullException.ThrowIfNull(changed);
        this.changed = changed;
    }

    /// <summary>The highlighted row by index within <see cref="Shown"/>.</summary>
    public int SelectedIndex
    {
        get;
        set;
    }

    /// <summary>The list holds choices.</summary>
    public bool IsOpen => Choices.Count > 0;

    /// <summary>What <see cref="Shown"/> is narrowed by. Setting it re-filters.</summary>
    public string Filter
    {
        get => filter;
        set
        {
            // Null counts as no filter, so the equality check and DigitsOn never see null.
            string next = value ?? string.Empty;
            // An unchanged filter skips Apply, so typing the same text does not re-filter or reset
            // the highlight.
            if (string.Equals(filter, next, StringComparison.Ordinal))
            {
                return;
            }

            filter = next;
            Apply();
        }
    }

    /// <summary>Whether the badges are drawn and digits may toggle a row.</summary>
    public bool DigitsOn => Choices.Count <= MaxDigits && filter.Length == 0;

    /// <summary>True when the list has choices and none of them is shown.</summary>
    public bool HasNoMatch => Choices.Count > 0 && Shown.Count == 0;

    /// <summary>
    /// The position badge for the choice at <paramref name="position"/>'s (1-based) place in a
    /// list of <paramref name="total"/> — empty once the list has more rows than
    /// <see cref="MaxDigits"/>.
    /// </summary>
    public static string PositionText(int total, int position, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        return total > MaxDigits ? string.Empty : formatter.Count(position);
    }

    public void Clear()
    {
        Choices.Clear();
        Shown.Clear();
        // The backing field is set directly, since going through Filter would re-filter an empty
        // list.
        filter = string.Empty;
    }

    /// <summary>
    /// Fills <see cref="Shown"/> from <see cref="Choices"/>: every choice whose summary holds each word of
    /// the filter (any case), in source order. The highlight goes back to the first row.
    /// </summary>
    public void Apply()
    {
        string[] words = filter.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Shown.Clear();
        foreach (VariantChoiceViewModel choice in Choices)
        {
            if (words.All(word => choice.Summary.Contains(word, StringComparison.CurrentCultureIgnoreCase)))
            {
                Shown.Add(choice);
            }
        }

        SelectedIndex = 0;
        changed(VariantChoiceChange.Match);
    }

    /// <summary>
    /// Empties the filter. False when the filter was already empty, so the next handler
    /// sees the key.
    /// </summary>
    public bool ClearFilter()
    {
        if (filter.Length == 0)
        {
            return false;
        }

        Filter = string.Empty;
        return true;
    }

    /// <summary>
    /// Moves the highlight, clamped to the list — the dialog needs no wrap-around.
    /// False when the list holds no choices, so the host does not swallow the key.
    /// </summary>
    public bool Move(int delta)
    {
        if (!IsOpen)
        {
            return false;
        }

        // The clamp keeps the index between 0 and the last shown row; from 4 with delta -10 it
        // lands on 0, and with nothing shown it stays 0.
        SelectedIndex = Math.Clamp(SelectedIndex + delta, 0, Math.Max(0, Shown.Count - 1));
        // The change is reported even when the clamp left the index where it was.
        changed(VariantChoiceChange.Selection);
        return true;
    }

    /// <summary>
    /// Every ticked row's variant uid, in source order, read from <see cref="Choices"/>.
    /// </summary>
    public IReadOnlyList<Guid> TickedUids
    {
        get
        {
            var result = new List<Guid>();
            result.AddRange(Choices
                .Where(static choice => choice.Tick is { IsTicked: true })
                .Select(static choice => choice.Uid));
            return result.AsReadOnly();
        }
    }

    /// <summary>
    /// Counted over Choices, so ticks hidden by the filter still count and are still bought.
    /// </summary>
    public int TickedCount => Choices.Count(static choice => choice.Tick is { IsTicked: true });

    /// <summary>Ticks or unticks the row at <paramref name="index"/> of what is shown; false when
    /// there is no such row or it carries no tick.</summary>
    public bool Toggle(int index)
    {
        // Rows built without a tick cannot be toggled, so this returns false and the key is left
        // to the next handler.
        if (index < 0 || index >= Shown.Count || Shown[index].Tick is not { } tick)
        {
            return false;
        }

        tick.IsTicked = !tick.IsTicked;
        changed(VariantChoiceChange.Ticks);
        return true;
    }

    public void TickShown()
    {
        // Only shown rows get ticked, so select-all respects the filter; UntickAll clears hidden
        // rows too.
        foreach (VariantChoiceViewModel choice in Shown)
        {
            if (choice.Tick is { } tick)
            {
                tick.IsTicked = true;
            }
        }

        changed(VariantChoiceChange.Ticks);
    }

    public void UntickAll()
    {
        foreach (VariantChoiceViewModel choice in Choices)
        {
            if (choice.Tick is { } tick)
            {
                tick.IsTicked = false;
            }
        }

        changed(VariantChoiceChange.Ticks);
    }

    /// <summary>Names a row as chosen; false when it is not shown, so a caller acting on
    /// the pointer cannot be told to act on a row the view had already lost.</summary>
    public bool TryChooseAt(int index, Action<Guid> choose)
    {
        ArgumentNullException.ThrowIfNull(choose);

        if (index < 0 || index >= Shown.Count)
        {
            return false;
        }

        choose(Shown[index].Uid);
        return true;
    }
}
