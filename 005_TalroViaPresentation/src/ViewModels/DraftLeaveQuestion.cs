using System.ComponentModel;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The question put before leaving a form that holds unsaved work: discard it and go on, or stay.
/// </summary>
/// <remarks>
/// <see cref="Ask"/> opens the question over the page; answering "discard" closes it, runs the page's own
/// discard and then the step that was waiting (navigating away, closing a panel). Staying only closes the
/// question, so the work stays where it was.
/// </remarks>
public sealed class DraftLeaveQuestion : INotifyPropertyChanged
{
    private readonly ILocaliser localiser;
    private readonly Action? discard;
    private ConsequenceDialogViewModel? dialog;

    /// <param name="localiser">The words of the question.</param>
    /// <param name="discard">Drops the page's unsaved work; runs before the waiting step.</param>
    public DraftLeaveQuestion(ILocaliser localiser, Action? discard = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        this.localiser = localiser;
        this.discard = discard;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Whether the question is showing.</summary>
    public bool IsOpen => dialog is not null;

    /// <summary>The dialog that asks, while the question is open; null otherwise.</summary>
    public ConsequenceDialogViewModel? Dialog => dialog;

    /// <summary>
    /// Opens the question; <paramref name="proceed"/> runs after the work is discarded, and never when the
    /// person stays.
    /// </summary>
    public void Ask(Action proceed)
    {
        ArgumentNullException.ThrowIfNull(proceed);
        var content = new ConsequenceDialogContent(
            localiser.Text(CommonStringKeys.UnsavedChangesTitle),
            localiser.Text(CommonStringKeys.UnsavedChangesConsequence),
            localiser.Text(CommonStringKeys.UnsavedChangesDiscard),
            localiser.Text(CommonStringKeys.UnsavedChangesKeep),
            IsDestructive: true);
        dialog = new ConsequenceDialogViewModel(localiser, content, () =>
        {
            // Closed first, so the page's discard and the waiting step see the question gone.
            Dismiss();
            discard?.Invoke();
            proceed();
            return Task.CompletedTask;
        }, Dismiss);
        Changed();
    }

    /// <summary>Closes the question and keeps the work.</summary>
    public void Dismiss()
    {
        if (dialog is null) return;
        dialog = null;
        Changed();
    }

    private void Changed()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpen)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Dialog)));
    }
}
