using Avalonia.Threading;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// One settings row's spec, driving its indicators — dirty dot, reset arrow and
/// Changed pill.
/// </summary>
public sealed class SettingRowViewModel : LocalisedViewModel
{
    /// <summary>
    /// The highlight clears itself after this long; a second Highlight while lit starts another
    /// timer, and the first timer to fire clears it.
    /// </summary>
    private static readonly TimeSpan HighlightDuration = TimeSpan.FromSeconds(2.4);

    private readonly ILocaliser localiser;
    private readonly Func<bool> isDirty;
    private readonly Func<bool> differsFromShipped;
    private readonly Action? reset;
    private readonly Action onEdited;
    private bool isHighlighted;

    internal SettingRowViewModel(
        ILocaliser localiser,
        SettingSpec spec,
        Func<bool> isDirty,
        Func<bool> differsFromShipped,
        Action? reset,
        Action onEdited)
    {
        this.localiser = localiser;
        Spec = spec;
        this.isDirty = isDirty;
        this.differsFromShipped = differsFromShipped;
        this.reset = reset;
        this.onEdited = onEdited;
        Label = string.Empty;
        Hint = string.Empty;
        ChangedText = string.Empty;
        ResetText = string.Empty;
        ResetName = string.Empty;
        ThisComputerText = string.Empty;
        ThisComputerHint = string.Empty;
        Resolve();
    }

    /// <summary>Raised when navigation lands on this row, so the view can bring it into view.</summary>
    public event EventHandler? HighlightRequested;

    /// <summary>The underlying catalogue spec — the row equivalent of a document menu's definition.</summary>
    public SettingSpec Spec { get; }

    /// <summary>The setting's stable catalogue id.</summary>
    public string Id => Spec.Id;

    /// <summary>The tab this row belongs to, for navigation.</summary>
    public string TabKey => Spec.TabKey;

    public string Label { get; private set; }

    public string Hint { get; private set; }

    public bool HasHint => Hint.Length > 0;

    public string ChangedText { get; private set; }

    public string ResetText { get; private set; }

    public string ResetName { get; private set; }

    public string ThisComputerText { get; private set; }

    public string ThisComputerHint { get; private set; }

    public bool ThisComputer => Spec.ThisComputer;

    /// <summary>Whether this session has pending (saved:stale) change on this row — the amber dot.</summary>
    public bool IsDirty => isDirty?.Invoke() ?? false;

    /// <summary>Whether the row's applied value differs from the shipped default — the Changed pill.</summary>
    public bool IsChanged => differsFromShipped?.Invoke() ?? false;

    /// <summary>Whether the row offers its reset arrow — a changed row with a reset, through confirmation.</summary>
    public bool CanReset => IsChanged && reset is not null;

    /// <summary>Transient highlight marking a landed navigation; the view animates it out.</summary>
    public bool IsHighlighted
    {
        get => isHighlighted;
        private set
        {
            if (isHighlighted != value)
            {
                isHighlighted = value;
                Notify(nameof(IsHighlighted));
            }
        }
    }

    /// <summary>Reverts the row to the shipped default — the caller confirms first.</summary>
    public void Reset()
    {
        if (reset is null)
        {
            return;
        }
        reset();
        // Notifies the owner after the reset so its pending count and indicators are re-read;
        // skipped entirely when there is no reset.
        onEdited();
    }

    /// <summary>Lights the highlight and asks the view to scroll this row into view.</summary>
    public void Highlight()
    {
        IsHighlighted = true;
        HighlightRequested?.Invoke(this, EventArgs.Empty);
        // Runs on the UI dispatcher, so the clearing setter and its change notification stay on
        // the UI thread.
        DispatcherTimer.RunOnce(
            () => IsHighlighted = false,
            HighlightDuration);
    }

    /// <summary>Re-reads the three indicators after a shell-level change — controller kind, scope, review toggle.</summary>
    public void Reevaluate()
    {
        Notify(nameof(IsDirty));
        Notify(nameof(IsChanged));
        Notify(nameof(CanReset));
    }

    protected override void Resolve()
    {
        Label = localiser.Text(Spec.Label);
        // A spec without an explanation yields an empty hint, which HasHint reads as no hint.
        Hint = Spec.Explanation is { } explanation ? localiser.Text(explanation) : string.Empty;
        ChangedText = localiser.Text(SetupStringKeys.RowChanged);
        ResetText = localiser.Text(SetupStringKeys.RowReset);
        // Resolved after Label, since the reset name embeds the freshly localised label.
        ResetName = localiser.Text(
            SetupStringKeys.RowResetName,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = Label });
        ThisComputerText = localiser.Text(SetupStringKeys.RowThisComputer);
        ThisComputerHint = localiser.Text(SetupStringKeys.RowThisComputerHint);
    }
}
