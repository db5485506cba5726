using System.Windows.Input;
using TalroVia.Core.Diagnostics;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What a dialog needs to ask, and the workflow's own words to answer with.
/// </summary>
/// <remarks>
/// Deliberately not per operation. The confirmation, the typed word, the busy guard, and the dispose
/// reaching a held future belong here; the wording arrives with each request. That is what keeps
/// this from becoming four near-identical dialogs, which is the thing I set out to avoid.
///
/// The acknowledgement and the gate are predicates, on purpose. <see cref="ConfirmationWord"/> is a
/// literal to type, which is right for a word someone can be asked to spell. "I have checked the
/// totals" is not meant to be typed, and a caller could hide that behind a literal. What matters is
/// whether they are true when the button is pressed, so the caller supplies them as a question
/// about model state and they are asked again at confirm time. The gate is that same idea for what
/// the dialog otherwise takes as it finds it: it names a thing the caller owns — whether the
/// operation is mid-run is a fact about the caller, because it holds the <see cref="SetupPartCommand"/>
/// and knows best what a second initialisation, in particular, would cost — and supplies the reason
/// to show where today's generic "this cannot be completed now" used to stand. Pressing confirm asks
/// for exactly what the disabled button named.
/// </remarks>
public sealed record ConsequenceDialogContent(
    string Title,
    string Consequence,
    string ConfirmLabel,
    string? CancelLabel = null,
    string? AcknowledgeText = null,
    string? ConfirmationWord = null,
    bool IsDestructive = false,
    Func<bool>? ExtraGate = null,
    string? ExtraGateReason = null);

/// <summary>
/// A confirmation with a real consequence, and the only confirmations this application has.
/// </summary>
/// <remarks>
/// Used before marking the system configured, and nowhere else so far.
///
/// What it refuses to do is the part that earns its keep. There is no notion of a pending answer to
/// a question that no longer exists, which is the cross-password-expiry shape: a dialog asking about
/// mechanism A, left open while a lease lapses around it, now asking about mechanism B with the old
/// answer still armed. Here the question is one object, liveness is a method the caller answers at
/// the moment of confirming — dialogs deliberately watch nothing (<see cref="RefusalDialogViewModel"/>
/// drops a refusal when its pool expires, this does not) — and an answer is its own argument rather
/// than a value read out of the model at the time. A dialog asked about one thing can therefore
/// never durably confirm another.
/// </remarks>
public sealed class ConsequenceDialogViewModel : LocalisedViewModel
{
    /// <summary>
    /// Wording, gate and reason all come from this one object, so a dialog shows and checks only
    /// what it was asked about.
    /// </summary>
    private readonly ConsequenceDialogContent content;
    private readonly Func<Task> confirm;
    private readonly Action cancel;
    private readonly SetupPartCommand confirmCommand;
    private readonly SetupPartCommand cancelCommand;

    private bool isAcknowledged;
    private bool isBusy;
    private bool hasFailed;
    private string typedWord = string.Empty;

    public ConsequenceDialogViewModel(
        ILocaliser localiser, ConsequenceDialogContent content, Func<Task> confirm, Action cancel)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(confirm);
        ArgumentNullException.ThrowIfNull(cancel);

        Localiser = localiser;
        this.content = content;
        this.confirm = confirm;
        this.cancel = cancel;

        // The command's can-execute reads CanConfirm live, so the caller's gate is asked on every
        // query as well as again inside ConfirmAsync.
        confirmCommand = new SetupPartCommand(() => ConfirmAsync(), () => CanConfirm);
        cancelCommand = new SetupPartCommand(Cancel);

        // Placeholders so the non-nullable properties hold a value before Resolve fills them from
        // the localiser.
        CancelLabel = string.Empty;
        WordPrompt = string.Empty;
        DisabledReason = string.Empty;

        // Resolve runs once here and again on a language change, which is what re-reads
        // CancelLabel, WordPrompt and DisabledReason in the new language.
        Resolve();
    }

    public ILocaliser Localiser { get; }

    public string Title => content.Title;
    public string Consequence => content.Consequence;
    public string ConfirmLabel => content.ConfirmLabel;

    public string CancelLabel { get; private set; }

    public string AcknowledgeText => content.AcknowledgeText ?? string.Empty;

    /// <summary>Whether this dialog takes an acknowledgement at all.</summary>
    public bool HasAcknowledge => !string.IsNullOrEmpty(content.AcknowledgeText);

    public bool RequiresWord => !string.IsNullOrEmpty(content.ConfirmationWord);

    /// <summary>The literal word, for the caller's own display.</summary>
    public string ConfirmationWord => content.ConfirmationWord ?? string.Empty;

    public string WordPrompt { get; private set; }

    public bool IsDestructive => content.IsDestructive;

    public bool IsAcknowledged
    {
        get => isAcknowledged;
        set
        {
            // Re-setting the same value returns early, so it neither clears a shown failure nor
            // raises notifications.
            if (isAcknowledged == value) return;
            isAcknowledged = value;
            Moved(nameof(IsAcknowledged));
        }
    }

    public string TypedWord
    {
        get => typedWord;
        set
        {
            // Null from a binding is stored as empty, so WordMatches can always call Trim on
            // typedWord.
            var applied = value ?? string.Empty;
            // Ordinal, so a change of case alone still counts as an edit and clears a shown
            // failure, even though matching ignores case.
            if (string.Equals(typedWord, applied, StringComparison.Ordinal)) return;
            typedWord = applied;
            Moved(nameof(TypedWord));
            // Moved notifies CanConfirm and DisabledReason but not WordMatches, so that one is
            // raised here.
            Notify(nameof(WordMatches));
        }
    }

    /// <summary>
    /// Surrounding spaces and case are ignored: with the word "Reset", "  reset " matches. When no
    /// word is required this is false, so CanConfirm checks RequiresWord first.
    /// </summary>
    public bool WordMatches =>
        RequiresWord && string.Equals(typedWord.Trim(), content.ConfirmationWord!.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>While the long operation runs after this dialog's answer.</summary>
    public bool IsBusy => isBusy;

    /// <summary>
    /// Authorised is not enough. Every condition that arms Confirm must be true at the moment it is pressed.
    /// </summary>
    public bool CanConfirm =>
        !isBusy
        && (content.ExtraGate is null || content.ExtraGate())
        && (!HasAcknowledge || isAcknowledged)
        && (!RequiresWord || WordMatches);

    /// <summary>
    /// Asks every input again, without disturbing what has been typed.
    /// </summary>
    /// <remarks>
    /// A holder calls this when a condition it answers for has changed, so that <see cref="CanConfirm"/>
    /// is read once rather than on every key. The gate stays what it is: it is still evaluated at press
    /// time, which is what keeps a confirmation that predates a change from landing on it.
    /// </remarks>
    public void Recheck() => Moved(nameof(CanConfirm));

    /// <summary>
    /// The reason Confirm is disabled, or an empty string when it is enabled or nothing is entered.
    /// </summary>
    /// <remarks>
    /// Stated rather than inferred. The caller's gate is caller-owned (cross-password expiry is enforced in
    /// SetupWizardViewModel precisely because a dialog watches nothing around it), so this can say what the
    /// dialog itself is waiting for without claiming to know about the rest.
    /// </remarks>
    public string DisabledReason { get; private set; }

    public ICommand ConfirmCommand => confirmCommand;
    public ICommand CancelCommand => cancelCommand;

    public async Task ConfirmAsync()
    {
        // Asked again at press time, so a gate that closed after the button was drawn, or a second
        // press while busy, does nothing.
        if (!CanConfirm) return;

        // Cleared before the run so a retry starts without the earlier failure text; Moved(IsBusy)
        // below leaves the flag alone.
        hasFailed = false;
        isBusy = true;
        // While busy, ReasonNow returns empty and CanConfirm is false, so the button is disabled
        // without a reason being shown.
        Moved(nameof(IsBusy));

        try
        {
            // Resumes on the captured context, so the state changes and notifications in catch and
            // finally happen on the UI thread.
            await confirm().ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Faults.Report(exception, "ConsequenceDialog.Confirm: " + content.Title);
            hasFailed = true;
        }
        finally
        {
            // Moved is given IsBusy, the one property that does not clear hasFailed, so the
            // failure set just above survives to be shown as the reason.
            isBusy = false;
            Moved(nameof(IsBusy));
        }
    }

    /// <summary>
    /// Cancel is never gated, so it works while busy or after a failure.
    /// </summary>
    public void Cancel() => cancel();

    protected override void Resolve()
    {
        CancelLabel = content.CancelLabel ?? Localiser.Text(SetupPartsStringKeys.ConsequenceCancel);
        // Built only when a word is required, so the prompt line can be left empty otherwise.
        WordPrompt = RequiresWord
            ? Localiser.Text(
                SetupPartsStringKeys.ConsequenceWordPrompt,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["word"] = ConfirmationWord })
            : string.Empty;
        // Recomputed here too, because the reason text is localised and must follow a language
        // change.
        DisabledReason = ReasonNow();
    }

    /// <summary>The first condition found false, in the order a person works through them.</summary>
    private string ReasonNow()
    {
        // Checked first so nothing is shown as missing while the operation runs.
        if (isBusy)
        {
            return string.Empty;
        }
        // Failure comes before CanConfirm: after a failure, Confirm can be enabled again and the
        // failure text still stays until some input changes.
        if (hasFailed)
        {
            return Localiser.Text(SetupPartsStringKeys.ConsequenceFailed);
        }
        if (CanConfirm)
        {
            return string.Empty;
        }
        // The gate is called again here instead of reusing CanConfirm's answer; when the caller
        // gives no reason, the checks below still run.
        if (content.ExtraGate is not null && !content.ExtraGate() && !string.IsNullOrEmpty(content.ExtraGateReason))
        {
            // Stated by whoever owns the condition, because this dialog watches nothing around it — which
            // is what keeps the confirmation whose precondition has gone from landing on the operation.
            return content.ExtraGateReason;
        }
        if (HasAcknowledge && !isAcknowledged)
        {
            return Localiser.Text(SetupPartsStringKeys.ConsequenceNeedsAcknowledge);
        }
        if (RequiresWord && !WordMatches)
        {
            // Shown here, as everything titled Reason, and that is who this is against: a vendor reading
            // their own support tool must know which word was asked for without the field having to stay
            // empty. Shown only while it has not been typed.
            return Localiser.Text(
                SetupPartsStringKeys.ConsequenceNeedsWord,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["word"] = ConfirmationWord });
        }
        // Reached only when the gate is closed without a reason and everything the dialog checks
        // itself is satisfied, so nothing is shown.
        return string.Empty;
    }

    private void Moved(string property)
    {
        // Any change other than the busy flag is a new attempt, so it clears the failure text.
        if (!string.Equals(property, nameof(IsBusy), StringComparison.Ordinal))
        {
            hasFailed = false;
        }
        // Recomputed before notifying, so bindings that read DisabledReason get the new value.
        DisabledReason = ReasonNow();
        Notify(property);
        Notify(nameof(CanConfirm));
        Notify(nameof(DisabledReason));
        // Lets the bound button ask CanExecute again; without this it would keep its old enabled
        // state.
        confirmCommand.Raise();
    }
}
