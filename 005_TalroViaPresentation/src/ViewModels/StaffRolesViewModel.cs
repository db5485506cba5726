using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.StaffRoles)]
public sealed class PermissionLineRow : INotifyPropertyChanged
{
    private readonly StaffRoleWording words;
    private bool isOn;
    private string limitText;

    // One limit row carries an affix before the field, one carries it after; which side is set per line.
    // Empty means there is no affix. Set after construction, beside LimitAffixBefore.
    public string LimitAffix { get; internal set; } = string.Empty;

    public PermissionLineRow(
        PermissionLine line,
        IReadOnlyDictionary<PermissionKey, PermissionLimit> held,
        StaffRoleWording words,
        bool isFixed,
        bool isEditable)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(held);
        ArgumentNullException.ThrowIfNull(words);

        Line = line;
        this.words = words;
        IsFixed = isFixed;
        // A fixed line belongs to nobody, so the viewer's grants cannot move it.
        IsEditable = isEditable && !isFixed;
        OriginalState = PermissionLabelMap.StateOf(held, line);
        // A line with no pair carries no cap, so its opening limit is NotHeld whatever the held
        // map says.
        OriginalLimit = line.Pair is null ? PermissionLimit.NotHeld : PermissionLabelMap.LimitOf(held, line.Limit);
        OriginalLimitText = words.LimitBoxText(line.Limit, OriginalLimit);
        isOn = OriginalState == PermissionLineState.On;
        limitText = OriginalLimitText;

        Label = words.LineLabel(line);
        Help = words.LineHelp(line);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event System.EventHandler? Edited;

    public PermissionLine Line { get; }

    public string Label { get; }

    public string Help { get; }

    public bool HasHelp => Help.Length > 0;

    public PermissionLineState OriginalState { get; }

    public PermissionLimit OriginalLimit { get; }

    public string OriginalLimitText { get; }

    public bool IsFixed { get; }

    public bool IsEditable { get; }

    public bool ShowsCheckBox => !IsFixed;

    public bool IsOn
    {
        get => isOn;
        set
        {
            // A line that cannot be edited, including every fixed line, ignores any attempt to
            // switch it.
            if (isOn == value || !IsEditable)
            {
                return;
            }

            isOn = value;
            Changed();
        }
    }

    // The words in the box. A switched-off line keeps its text for when it comes back on.
    public string LimitText
    {
        get => limitText;
        set
        {
            value ??= string.Empty;
            // Null is treated as empty text, and a non-editable line keeps its text unchanged.
            if (string.Equals(limitText, value, StringComparison.Ordinal) || !IsEditable)
            {
                return;
            }

            limitText = value;

            // Typing a number is the same decision as switching the line on -- but only when the
            // number is one the box was not seeded with.  Opening a line that already carries a
            // limit must not read as a change.  A number typed straight back is left alone too.
            if (!isOn && !LimitIsUnchanged())
            {
                isOn = true;
            }

            Changed();
        }
    }

    // The box shows only for a line with a limit that is not fixed, while it is on or still partly
    // held as opened.
    public bool ShowsLimit => Line.Pair is not null && !IsFixed && (isOn || (OriginalState == PermissionLineState.Partly && !IsChanged));

    public string Placeholder => words.T(StaffRolesStringKeys.NoLimit);

    // The word that goes before the amount on a line that carries a cap.
    public string UpToText => words.T(StaffRolesStringKeys.UpTo);

    // Which side of the limit box the affix sits on, set per line.
    public bool LimitAffixBefore { get; internal set; }

    public string LimitBoxName => Label;

    public InputKind LimitKind => Line.Limit == PermissionLimitKind.StockChange ? InputKind.Toggle : InputKind.Numeric;

    /// <summary>
    /// The cap only counts toward a change while the line is on; a switched-off line with edited
    /// text differs only by its on state.
    /// </summary>
    public bool IsChanged =>
        isOn != (OriginalState == PermissionLineState.On)
        || (isOn && Line.Pair is not null && !LimitIsUnchanged());

    // Only while the line is still Partly as opened -- switch it either way and it reads as
    // changed. Never on a fixed line.
    public bool ShowsPartly => OriginalState == PermissionLineState.Partly && !IsChanged && !IsFixed;

    public string PartlyText => words.T(StaffRolesStringKeys.Partly);

    public string AlwaysOnText => words.T(StaffRolesStringKeys.AlwaysOn);

    public bool HasLimit => Line.Pair is not null;

    public bool HasStatus => IsChanged || ShowsPartly;

    public string StatusText => IsChanged ? ChangedText : ShowsPartly ? PartlyText : string.Empty;

    // Says what the line was before, not what it has been changed to.
    public string ChangedText
    {
        get
        {
            if (!IsChanged)
            {
                return string.Empty;
            }

            var wasOn = OriginalState == PermissionLineState.On;

            // Still on as before, so only the limit moved.
            if (isOn && wasOn)
            {
                return words.T(StaffRolesStringKeys.WasLimit, ("limit", words.LimitText(Line.Limit, OriginalLimit)));
            }

            // Partly and NotHeld openings that are now on, or an On opening now off, report the
            // opening state.
            return words.T(OriginalState switch
            {
                PermissionLineState.Partly => StaffRolesStringKeys.WasPartly,
                PermissionLineState.On => StaffRolesStringKeys.WasOn,
                _ => StaffRolesStringKeys.WasOff,
            });
        }
    }

    public string LimitBothText => words.T(StaffRolesStringKeys.LimitBoth);

    public bool ShowsLimitBoth => ShowsLimit && isOn;

    // What one line will be granted with.  A cap that will not read back makes the grant unsayable.
    public bool TryLimit(out PermissionLimit limit)
    {
        if (Line.Pair is null)
        {
            limit = PermissionLimit.NotHeld;
            return true;
        }

        // An unchanged box hands back the held limit itself rather than re-reading the text, so a
        // cap the wording cannot read back still grants as it stands.
        if (LimitIsUnchanged() && OriginalLimit is { IsHeld: true } orig)
        {
            limit = orig;
            return true;
        }

        // On a failed read this returns false and the grant cannot be formed; the out value is
        // whatever TryReadLimit left.
        return words.TryReadLimit(Line.Limit, limitText, out limit);
    }

    // The box still shows what the line opened with: the text as the screen worded it, or a
    // cap typed another way that reads back as the same number ("50.00" against an opening "50").
    // Everything else is a changed number.
    private bool LimitIsUnchanged()
    {
        // Only the trimmed text is compared, so stray spaces around an unchanged number do not
        // read as an edit.
        var typed = limitText.Trim();
        if (string.Equals(typed, OriginalLimitText, StringComparison.Ordinal))
        {
            return true;
        }

        // An unbounded or unheld opening limit has no number to compare against, so only an exact
        // text match counts as unchanged for it.
        if (OriginalLimit is { IsHeld: true, IsUnbounded: false }
            && words.TryReadLimit(Line.Limit, typed, out var read) && read is { IsHeld: true, IsUnbounded: false })
        {
            // Compared by scaled units rather than text, so "50.00" and "50" are one cap when the
            // opening limit was 50.
            return read.ScaledUnits == OriginalLimit.ScaledUnits;
        }

        return false;
    }

    // Back to what the staff member has today: switched on or off as the line stands, and the box
    // showing that line's current cap.
    public void Undo()
    {
        // Undo sets the fields directly so that a line which is not editable can still be reset,
        // and it raises no Edited event.
        isOn = OriginalState == PermissionLineState.On;
        limitText = OriginalLimitText;
        // An empty property name tells bindings every property may have moved, which covers IsOn,
        // LimitText and all the derived status values at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>
    /// A switched-off line reads as Partly only while it is still unchanged from a Partly opening;
    /// once touched it is NotHeld.
    /// </summary>
    public PermissionLineState CurrentState => !isOn
        ? ShowsPartly ? PermissionLineState.Partly : PermissionLineState.Off
        : PermissionLineState.On;

    private void Changed()
    {
        // Bindings refresh before Edited listeners run, so listeners see the new state already
        // published.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        Edited?.Invoke(this, System.EventArgs.Empty);
    }
}

[EditionFeature(Feature.StaffRoles)]
public sealed class LimitCell(
    Role role,
    PermissionLimitKind kind,
    PermissionLimit held,
    string original,
    string display,
    bool editable,
    string boxName) : INotifyPropertyChanged
{
    private string text = original;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Role Role { get; } = role;

    public PermissionLimitKind Kind { get; } = kind;

    public PermissionLimit Held { get; } = held;

    public string Original { get; } = original;

    public string Display { get; } = display;

    public bool IsEditable { get; } = editable;

    public bool ShowsDisplay => !IsEditable;

    public string Placeholder { get; init; } = string.Empty;

    public string BoxName { get; } = boxName;

    public string Affix { get; set; } = string.Empty;

    public InputKind BoxKind => Kind == PermissionLimitKind.StockChange ? InputKind.Toggle : InputKind.Numeric;

    public bool AffixBefore { get; set; }

    public string Text
    {
        get => text;
        set
        {
            value ??= string.Empty;
            if (string.Equals(text, value, StringComparison.Ordinal))
            {
                return;
            }

            text = value;
            // Only Text is announced, because IsChanged and the other members here are not raised
            // for this cell.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
            Edited?.Invoke(this, System.EventArgs.Empty);
        }
    }

    // Reads typed text back as a limit: '3' and '3.00' are one value, so clicking into a cap and
    // back out does not count as a change.
    internal Func<string, PermissionLimit?>? Reader { get; init; }

    /// <summary>
    /// A cell that cannot be edited never reports a change, whatever its text holds.
    /// </summary>
    public bool IsChanged => IsEditable && !SameAsStored(text, Original, Held, Reader);

    // '3' beside a stored 3.00 is the same 3, so clicking into a cap and back out must not read as an edit.
    internal static bool SameAsStored(
        string typed, string original, PermissionLimit held, Func<string, PermissionLimit?>? reader)
    {
        var trimmed = typed.Trim();
        if (string.Equals(trimmed, original, StringComparison.Ordinal))
        {
            return true;
        }

        // Empty text is never read as a number; it matches only an empty original.
        if (trimmed.Length > 0 && held.IsHeld && !held.IsUnbounded
            && reader?.Invoke(trimmed) is { IsHeld: true, IsUnbounded: false } read)
        {
            return read.ScaledUnits == held.ScaledUnits;
        }

        return false;
    }

    public event System.EventHandler? Edited;
}

[EditionFeature(Feature.StaffRoles)]
public sealed record LimitRow(
    PermissionLimitKind Kind,
    string Label,
    string Help,
    IReadOnlyList<LimitCell> Cells,
    string Above);
