using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The shell of Setup Parts: a step counter ("Step 2 of 7") and Back/Next.
/// Next asks the current step whether it may go on and is disabled until it
/// may say yes. On the last step Next reads "Finish" unless the step names its
/// own label, and pressing it raises Finished. Back never asks.
/// </summary>
public sealed class WizardHostViewModel : LocalisedViewModel
{
    private readonly IReadOnlyList<WizardStep> steps;
    private readonly SetupPartCommand backCommand;
    private readonly SetupPartCommand nextCommand;

    private int index;
    private bool isFinished;

    public WizardHostViewModel(ILocaliser localiser, IReadOnlyList<WizardStep> steps)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(steps);

        if (steps.Count is 0)
        {
            throw new ArgumentException("A wizard needs at least one step.", nameof(steps));
        }

        // Keys must be unique under ordinal comparison, because GoTo and CurrentKey identify a
        // step by key alone. "a" and "A" count as different keys.
        if (steps.Select(static step => step.Key).Distinct(StringComparer.Ordinal).Count()
            != steps.Count)
        {
            throw new ArgumentException(
                "Two steps share a key, so a page could not tell them apart.", nameof(steps));
        }

        Localiser = localiser;
        this.steps = steps;
        // The commands wrap GoBack and Next rather than doing their own checks, so a refused press
        // from the UI is a no-op and its bool result is dropped.
        this.backCommand = new SetupPartCommand(() => GoBack(), () => CanGoBack);
        this.nextCommand = new SetupPartCommand(() => Next(), () => CanGoNext);
        this.StepTitles = [];
        this.BackLabel = string.Empty;
        this.NextLabel = string.Empty;
        this.StepOfText = string.Empty;
        // Resolve runs last because it reads the step list, the index and the localiser, and fills
        // every label that the empty strings above only hold for a moment.
        this.Resolve();
    }

    /// <summary>
    /// Fires whenever the visible step changes, whether by Next, Back, or a jump.
    /// </summary>
    public event EventHandler? StepChanged;

    /// <summary>
    /// Fires when Next is pressed on the last step, after which there is nothing
    /// left to Next to.
    /// </summary>
    public event EventHandler? Finished;

    public ILocaliser Localiser { get; }

    /// <summary>
    /// Every step, in order.
    /// </summary>
    public IReadOnlyList<WizardStep> Steps => this.steps;

    /// <summary>
    /// The step headings, one per step, in order, so the breadcrumb can print the
    /// whole journey - what is behind, where you are, what is ahead - instead of
    /// only the step you are on.
    /// </summary>
    public IReadOnlyList<string> StepTitles { get; private set; }

    public WizardStep Current => this.steps[this.index];

    public string CurrentKey => this.steps[this.index].Key;

    /// <summary>
    /// The number printed as the step counter: counting starts at 1, and reads
    /// one past the last step once the wizard is finished.
    /// </summary>
    public int CurrentNumber => this.isFinished ? this.steps.Count + 1 : this.index + 1;

    public bool IsFirst => this.index == 0;

    public bool IsLast => this.index == this.steps.Count - 1;

    public bool IsFinished => this.isFinished;

    public bool CanGoBack => !this.isFinished && !this.IsFirst;

    /// <summary>
    /// A step without a CanAdvance delegate may always advance. The delegate is re-run on every
    /// read, so the command only sees a changed answer once Invalidate or a move raises
    /// CanExecuteChanged.
    /// </summary>
    public bool CanGoNext => !this.isFinished && (this.steps[this.index].CanAdvance?.Invoke() ?? true);

    public string BackLabel { get; private set; }

    public string NextLabel { get; private set; }

    /// <summary>
    /// The breadcrumb for the step on stage: its number, the step count and its title.
    /// </summary>
    public string StepOfText { get; private set; }

    public ICommand BackCommand => this.backCommand;

    public ICommand NextCommand => this.nextCommand;

    /// <summary>
    /// Steps one step back. Refuses on the first step or once the wizard is finished.
    /// </summary>
    public bool GoBack()
    {
        if (!this.CanGoBack)
        {
            return false;
        }

        this.index -= 1;
        this.Moved();
        return true;
    }

    /// <summary>
    /// Steps one step forward, or finishes the wizard if the current step is the
    /// last one. Refuses while the current step's CanAdvance says no.
    /// </summary>
    public bool Next()
    {
        if (!this.CanGoNext)
        {
            return false;
        }

        if (this.IsLast)
        {
            this.isFinished = true;
            this.Moved();
            // Finished is raised after Moved, so StepChanged handlers have already seen IsFinished
            // true. The index stays on the last step, which is why Current and StepOfText still
            // describe it.
            this.Finished?.Invoke(this, EventArgs.Empty);
            return true;
        }

        this.index += 1;
        this.Moved();
        return true;
    }

    /// <summary>
    /// Reopens an earlier step by its key. Only ever jumps backwards: you
    /// cannot skip a required step by its key, only go back to one you have
    /// already reached.
    /// </summary>
    public bool GoTo(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        var target = -1;
        for (var i = 0; i < this.steps.Count; i += 1)
        {
            if (string.Equals(this.steps[i].Key, key, StringComparison.Ordinal))
            {
                target = i;
                break;
            }
        }

        // Only indices strictly before the current one are accepted, or the current one once
        // finished: an unknown key (target -1), any later step, or the current step before
        // finishing returns false. A successful jump also clears a
        // finished state, so a finished wizard can reopen any step, including the last.
        if (target < 0 || target > this.index || (target == this.index && !this.isFinished))
        {
            return false;
        }

        this.isFinished = false;
        this.index = target;
        this.Moved();
        return true;
    }

    /// <summary>
    /// Returns to the first step and clears a finished state, for when the host
    /// wants to walk through the wizard again.
    /// </summary>
    public void Restart()
    {
        this.index = 0;
        this.isFinished = false;
        this.Moved();
    }

    /// <summary>
    /// Re-asks the current step's CanAdvance, for when the answer has changed
    /// without the wizard moving. Public because such changes happen outside
    /// this class.
    /// </summary>
    public void Invalidate()
    {
        // Only Next can change here, because Back never depends on the step's answer.
        this.Notify(nameof(this.CanGoNext));
        this.nextCommand.Raise();
    }

    protected override void Resolve()
    {
        var titles = new List<string>();
        // Every title is re-translated on each move as well as on a language change, because Moved
        // calls Resolve.
        titles.AddRange(this.steps.Select(step => this.Localiser.Text(step.Title)));
        this.StepTitles = new ReadOnlyCollection<string>(titles);
        this.BackLabel = this.Localiser.Text(SetupPartsStringKeys.WizardBack);
        // A step's own PrimaryLabel wins on any step. The Finish/Next fallback is only chosen when
        // the step gives none.
        this.NextLabel = this.Localiser.Text(
            this.steps[this.index].PrimaryLabel
                ?? (this.IsLast ? SetupPartsStringKeys.WizardFinish : SetupPartsStringKeys.WizardNext));
        this.StepOfText = this.Localiser.Text(
            SetupPartsStringKeys.WizardStepOf,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["number"] = (this.index + 1).ToString(CultureInfo.InvariantCulture),
                ["count"] = this.steps.Count.ToString(CultureInfo.InvariantCulture),
                ["name"] = this.StepTitles[this.index],
            });
    }

    private void Moved()
    {
        // Resolve must run before the notifications so bindings read the new labels. StepTitles is
        // replaced without a notification of its own.
        this.Resolve();
        this.Notify(nameof(this.CurrentNumber));
        this.Notify(nameof(this.CurrentKey));
        this.Notify(nameof(this.Current));
        this.Notify(nameof(this.IsFirst));
        this.Notify(nameof(this.IsLast));
        this.Notify(nameof(this.IsFinished));
        this.Notify(nameof(this.StepOfText));
        this.Notify(nameof(this.NextLabel));
        this.Notify(nameof(this.CanGoBack));
        this.Notify(nameof(this.CanGoNext));
        this.backCommand.Raise();
        this.nextCommand.Raise();
        this.StepChanged?.Invoke(this, EventArgs.Empty);
    }
}
