using System;
using System.ComponentModel;
using TalroVia.Application.Input;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// An editable Money cell with a <b>baseline</b> (what the row showed when
/// editing began) and a <b>floor</b> (an amount below which the cell refuses
/// the entry), plus an optional ceiling.
/// </summary>
/// <remarks>
/// The caller recomputes the floor after every input
/// (<see cref="UseFloor"/>) and the cell judges the amount it was last
/// handed.
/// </remarks>
[TalroVia.Core.Editions.EditionFeature(Feature.CatalogueTable)]
public sealed partial class EditableMoneyCell : INotifyPropertyChanged
{
    private readonly IValueFormatter formatter;
    private readonly Func<Money, string> belowFloor;
    private readonly Func<Money, string>? aboveCeiling;

    // The ceiling is watched live (typing past the cap shows its words at once);
    // this records whether those words are currently shown, so they can be
    // cleared when the amount comes back under the cap.
    private bool ceilingShown;

    /// <summary>
    /// A single Money cell, editable and judged against a floor and an
    /// optional ceiling.
    /// </summary>
    /// <param name="belowFloor">The words the cell says when the amount is under
    /// the floor — the caller owns the words, the cell owns that it refuses.</param>
    /// <param name="aboveCeiling">
    /// The ceiling's words, or <see langword="null"/> for no ceiling.
    /// </param>
    public EditableMoneyCell(IValueFormatter formatter, ILocaliser localiser,
        Func<Money, string> belowFloor, Func<Money, string>? aboveCeiling = null)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(belowFloor);

        this.formatter = formatter;
        this.belowFloor = belowFloor;
        this.aboveCeiling = aboveCeiling;
        Field = new InputField(InputRules.Money(formatter.Profile), localiser);
        Field.PropertyChanged += OnFieldChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised on every change to the field's text.</summary>
    public event EventHandler? Edited;

    /// <summary>The field itself — the editing line's <c>Text</c> and
    /// <c>Error</c> bind to this directly.</summary>
    public InputField Field
    {
        get;
    }

    /// <summary>The money the row was showing when this cell began editing —
    /// <see langword="null"/> where the row had no amount.</summary>
    public Money? Baseline
    {
        get;
        private set;
    }

    /// <summary>The amount below which the entry is refused in this cell —
    /// <see langword="null"/> where there is no floor.</summary>
    public Money? Floor
    {
        get;
        private set;
    }

    /// <summary>Whether the field holds nothing but whitespace.</summary>
    public bool IsEmpty => Field.Text.Trim().Length == 0;

    /// <summary>Whether the field shows a message that blocks saving — its own
    /// words or the cell's floor or ceiling.</summary>
    public bool IsRefused => Field.HasMessage && Field.Blocks;

    /// <summary>The refusal's own words, or the empty string where there are
    /// none.</summary>
    public string Refusal => IsRefused ? Field.Message ?? string.Empty : string.Empty;

    /// <summary>Reads the entry as money in the formatter's currency.</summary>
    public bool TryRead(out Money amount) => Field.TryGetMoney(formatter.Profile.Currency, out amount);

    /// <summary>Whether the entry no longer reads as the baseline: typed over it, cleared, or unreadable.</summary>
    public bool IsEdited => Baseline is { } baseline
        ? !(TryRead(out Money amount) && amount == baseline)
        : !IsEmpty;

    /// <summary>Whether the entry reads as money below the floor.</summary>
    public bool IsBelowFloor
    {
        get
        {
            // The entry must read as money and a floor must be set; an unreadable entry or no
            // floor is never below it, so the field's own rules handle bad text.
            return TryRead(out Money amount) && Floor is { } floor && amount < floor;
        }
    }

    /// <summary>
    /// Rebaselines and refloors the cell at the top of a new edit: clears the
    /// field and fills it with <paramref name="baseline"/>'s editable text (or
    /// nothing where there is no baseline).
    /// </summary>
    public void Reset(Money? baseline, Money? floor)
    {
        Baseline = baseline;
        Floor = floor;
        ceilingShown = false;
        // Clearing first drops any earlier refusal, so a new edit never opens with the last edit's
        // words still showing.
        Field.Clear();
        Field.Text = baseline is { } money ? formatter.Editable(money) : string.Empty;
        // The empty name tells bindings that every property may have changed, since the baseline,
        // floor and text all moved at once.
        Notify(string.Empty);
    }

    /// <summary>
    /// Moves the floor without touching the baseline or the field.
    /// </summary>
    public void UseFloor(Money? floor)
    {
        Floor = floor;
        // Only the floor moves; an existing below-floor refusal stays until the next Judge,
        // because this never re-judges the entry.
        Notify(string.Empty);
    }

    /// <summary>Back to the row's amount (<see cref="Baseline"/>); the floor
    /// still holds.</summary>
    public void Revert() => Reset(Baseline, Floor);

    /// <summary>
    /// The entry, judged: on the field's own rules, then below the floor
    /// (<see cref="IsBelowFloor"/>), then above the ceiling — or <c>true</c>
    /// with the entry committed and nothing said about it.
    /// </summary>
    public bool Judge()
    {
        // Order matters: the field's own rules first, then the floor, then the ceiling, so only
        // one refusal is shown and the earliest failing rule wins.
        if (Field.Commit().Blocks)
        {
            // The field's own words stand; nothing else is judged this turn.
            Notify(string.Empty);
            return false;
        }

        // IsBelowFloor already proves a floor exists; the pattern is repeated only to bind the
        // floor's value for the words.
        if (IsBelowFloor && Floor is { } floor)
        {
            Field.Refuse(belowFloor(floor));
            Notify(string.Empty);
            return false;
        }

        // The field is clean; the cell may still refuse on its own ceiling.
        ceilingShown = false;
        // Reset before judging so that a ceiling refusal from an earlier turn is not mistaken for
        // one still in force.
        if (CeilingWords() is { } too)
        {
            Field.Refuse(too);
            ceilingShown = true;
            Notify(string.Empty);
            return false;
        }

        Notify(string.Empty);
        return true;
    }

    /// <summary>
    /// The ceiling's words for this cell's own amount, where a ceiling applies
    /// and the amount is edited — <see langword="null"/> otherwise.
    /// </summary>
    private string? CeilingWords()
    {
        // An empty or unedited entry is never judged against the ceiling, so the baseline itself
        // can stand above the cap without being refused.
        return aboveCeiling is { } describe && !IsEmpty && IsEdited && TryRead(out Money amount)
            ? describe(amount)
            : null;
    }

    /// <summary>
    /// The cap, watched live: typing past it refuses at once, and coming back
    /// under clears the words the ceiling put there.
    /// </summary>
    private void JudgeCeilingLive()
    {
        if (aboveCeiling is null)
        {
            return;
        }

        // Only words the ceiling put there are cleared; a refusal from the field's rules or the
        // floor is left alone because ceilingShown is false then.
        string? too = CeilingWords();

        if (too is not null)
        {
            Field.Refuse(too);
            ceilingShown = true;
        }
        else if (ceilingShown)
        {
            Field.ClearMessage();
            ceilingShown = false;
        }
    }

    /// <summary>Refuses the entry with the caller's own words.</summary>
    public void Refuse(string message)
    {
        Field.Refuse(message);
        Notify(string.Empty);
    }

    private void OnFieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(InputField.Text))
        {
            // The ceiling is judged before Edited is raised, so listeners already see the refusal
            // for the new text.
            JudgeCeilingLive();
            Edited?.Invoke(this, EventArgs.Empty);
            Notify(nameof(IsEdited));
            Notify(nameof(IsRefused));
            Notify(nameof(Refusal));
        }
    }

    private void Notify(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
