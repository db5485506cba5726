using TalroVia.Application.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One shared-command control's labels, keystroke, enabled state and count badge.
/// </summary>
/// <remarks>
/// <para>
/// <b>One viewmodel for the bar, the rail and the overflow editor.</b> Each renders the same
/// <see cref="SalesCommandBindings"/> list; a second model for any of them would let the keystroke
/// and the label the worker reads from a control drift out of step with the shortcut that fires
/// the command.
/// </para>
/// </remarks>
public sealed class SalesCommandButtonViewModel : LocalisedViewModel
{
    private readonly ResourceKey? labelKey;

    /// <summary>Initializes a value from one <see cref="SalesCommandBindings"/> entry.</summary>
    /// <param name="localiser">Resolves the label and the modifier names.</param>
    /// <param name="binding">The command's catalogue identity and keystroke.</param>
    /// <param name="isPrimary">Whether the control takes the view's one `Button.primary` rank.</param>
    /// <param name="isEnabled">Whether the command is offered right now.</param>
    /// <param name="labelKey">
    /// A specific reading of the command; <see langword="null"/> uses <see cref="SalesText.KeyFor"/>.
    /// </param>
    public SalesCommandButtonViewModel(
        ILocaliser localiser,
        ShortcutBinding binding,
        bool isPrimary,
        bool isEnabled = true,
        ResourceKey? labelKey = null)
    {
        // Only the localiser is checked here; the binding is passed by value and supplies the
        // command and keystroke.
        System.ArgumentNullException.ThrowIfNull(localiser);

        this.labelKey = labelKey;
        Localiser = localiser;
        Command = binding.Command;
        Chord = binding.Chord;
        IsPrimary = isPrimary;
        IsEnabled = isEnabled;
        // Placeholders keep the non-null texts non-null until Resolve fills them in on the next
        // line.
        Label = string.Empty;
        Keystroke = string.Empty;
        AccessibleName = string.Empty;
        // Resolve runs once here; the base class may call it again, e.g. when the language
        // changes, so everything derived from the localiser belongs in it.
        Resolve();
    }

    /// <summary>The localiser the labels were resolved through, so the overflow editor resolves the same ones.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>Which command the control drives.</summary>
    public SalesCommand Command { get; }

    /// <summary>The command's keystroke.</summary>
    public ShortcutChord Chord { get; }

    /// <summary>
    /// Whether the control is the view's single `Button.primary`.
    /// </summary>
    public bool IsPrimary { get; }

    /// <summary>Whether the control drives Void, the one destructive action on a document in progress.</summary>
    public bool IsDestructive => Command == SalesCommand.ClearSale;

    /// <summary>Whether the control is drawn in the right rail rather than the bottom bar.</summary>
    public bool IsDrawnInRail => Command is SalesCommand.ChangeQuantity or SalesCommand.ApplyDiscount;

    /// <summary>
    /// Whether the control is drawn at the bar's trailing edge rather than its start:
    /// Void,
    /// the one destructive action on a document in progress.
    /// </summary>
    public bool IsTrailing => Command == SalesCommand.ClearSale;

    /// <summary>Whether the control is drawn in the bottom bar rather than the rail or the trailing edge.</summary>
    public bool IsDrawnInBar => !IsDrawnInRail && !IsTrailing;

    /// <summary>Whether the control is the trailing overflow opener rather than a command.</summary>
    public bool IsMoreActions => Command == SalesCommand.MoreActions;

    /// <summary>
    /// Whether the worker may invoke the command now. A disabled control stays in place with its
    /// keystroke shown — never removed.
    /// </summary>
    public bool IsEnabled { get; private set; }

    /// <summary>Sets whether the command is offered.</summary>
    public void SetEnabled(bool isEnabled)
    {
        // An unchanged value returns early, so bound controls get no redundant change notice.
        if (IsEnabled == isEnabled)
        {
            return;
        }

        IsEnabled = isEnabled;
        Notify(nameof(IsEnabled));
    }

    /// <summary>
    /// The "where did it go" count.
    /// Empty at zero, so a `TextBlock` bound to it collapses rather than showing `0`.
    /// </summary>
    public string BadgeText { get; private set; } = string.Empty;

    /// <summary>Whether the badge has anything to draw. Bind the badge's visibility here, not to the count.</summary>
    public bool HasBadge => BadgeText.Length > 0;

    /// <summary>Sets the count badge; <c>0</c> clears it.</summary>
    public void SetBadge(int count)
    {
        // Zero and negative counts both clear the badge. The count is written in the invariant
        // culture so the digits do not change with the locale.
        string text = count > 0 ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        if (BadgeText == text)
        {
            return;
        }

        BadgeText = text;
        // HasBadge is computed from BadgeText, so its change has to be raised alongside BadgeText
        // or the badge visibility goes stale.
        Notify(nameof(BadgeText));
        Notify(nameof(HasBadge));
    }

    /// <summary>The command's label, e.g. "Hold".</summary>
    public string Label { get; private set; }

    /// <summary>The keystroke as the operator reads it, e.g. "Alt+X".</summary>
    public string Keystroke { get; private set; }

    /// <summary>The control's accessible name — the label with its keystroke, so neither is announced without the other.</summary>
    public string AccessibleName { get; private set; }

    /// <inheritdoc/>
    protected override void Resolve()
    {
        // A specific label key wins over the command's default label, so one command can read
        // differently in a given place while keeping its keystroke.
        Label = Localiser.Text(labelKey ?? SalesText.KeyFor(Command));
        Keystroke = SalesText.Chord(Localiser, Chord);
        // When a command has no keystroke, the accessible name is the bare label rather than a
        // label with empty brackets, e.g. "Hold (Alt+X)" or just "Hold".
        AccessibleName = Keystroke.Length > 0 ? Label + " (" + Keystroke + ")" : Label;
    }
}
