using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// A question put back to the cashier: the consequence in full, exactly two answers and the words that give them, and nothing runs until one is chosen.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed class DesignsQuestionViewModel
{
    /// <summary>
    /// Run at most once at a time; ConfirmAsync drops any call made while a previous run is still
    /// awaiting.
    /// </summary>
    private readonly Func<Task> confirm;

    /// <summary>
    /// Cancel is not guarded by busy; it can run while a confirm is still in flight.
    /// </summary>
    private readonly Action cancel;

    /// <summary>
    /// Set only by ConfirmAsync, and cleared in its finally so a throwing confirm does not leave
    /// the prompt stuck busy.
    /// </summary>
    private bool isBusy;

    public DesignsQuestionViewModel(DesignsWords words, string title, string consequence, string confirmLabel, string cancelLabel, Func<Task> confirm, Action cancel)
    {
        ArgumentNullException.ThrowIfNull(words, nameof(words));
        ArgumentNullException.ThrowIfNull(title, nameof(title));
        ArgumentNullException.ThrowIfNull(consequence, nameof(consequence));
        ArgumentNullException.ThrowIfNull(confirmLabel, nameof(confirmLabel));
        ArgumentNullException.ThrowIfNull(cancelLabel, nameof(cancelLabel));
        ArgumentNullException.ThrowIfNull(confirm, nameof(confirm));
        ArgumentNullException.ThrowIfNull(cancel, nameof(cancel));
        Title = title;
        Consequence = consequence;
        ConfirmLabel = confirmLabel;
        CancelLabel = cancelLabel;
        this.KeyEscape = words.KeyEscape;
        this.confirm = confirm;
        this.cancel = cancel;
    }

    /// <summary>Runs the confirming answer. Busy is held until it has run, so it cannot run twice at once.</summary>
    public async Task ConfirmAsync()
    {
        // A second press while the first is still awaiting returns at once instead of starting the
        // action again.
        if (isBusy)
        {
            return;
        }

        isBusy = true;
        try
        {
            // Stays on the captured context so the busy flag is cleared on the thread that set it.
            await confirm().ConfigureAwait(true);
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>Runs the cancelling answer.</summary>
    public void Cancel() => cancel();

    public string Title { get; }

    public string Consequence { get; }

    public string ConfirmLabel { get; }

    public string CancelLabel { get; }

    public string KeyEscape { get; }

    public bool IsBusy => isBusy;
}
