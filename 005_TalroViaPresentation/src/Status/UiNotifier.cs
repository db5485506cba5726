using Avalonia.Threading;

namespace TalroVia.Presentation.Status;

/// <summary>
/// The Dispatcher-backed INotifier: every notification is shown on the UI thread.
/// </summary>
public sealed class UiNotifier : INotifier
{
    /// <summary>Shows an alert; always called on the UI thread.</summary>
    private readonly Action<StatusAlert> show;

    /// <summary>True when the call already runs on the UI thread, so a notification raised from
    /// there never takes a round trip through the queue.</summary>
    private readonly Func<bool> onUiThread;

    /// <summary>Enqueues one action for the UI thread. Injected so the marshalling is testable
    /// without an Avalonia dispatcher.</summary>
    private readonly Action<Action> post;

    /// <summary>
    /// The show delegate must itself run on the UI thread; this class only makes sure the call gets
    /// there.
    /// </summary>
    public UiNotifier(Action<StatusAlert> show, Func<bool> onUiThread, Action<Action> post)
    {
        ArgumentNullException.ThrowIfNull(show);
        ArgumentNullException.ThrowIfNull(onUiThread);
        ArgumentNullException.ThrowIfNull(post);

        this.show = show;
        this.onUiThread = onUiThread;
        this.post = post;
    }

    /// <summary>Uses the Avalonia UI thread dispatcher at its default priority.</summary>
    public static UiNotifier OnDispatcher(Action<StatusAlert> show) =>
        new(show, static () => Dispatcher.UIThread.CheckAccess(), static action =>
            Dispatcher.UIThread.Post(action));

    public void Info(string text) => Raise(new StatusAlert(text, StatusAlertSeverity.Info));

    public void Warning(string text) => Raise(new StatusAlert(text, StatusAlertSeverity.Warning));

    public void Danger(string text) => Raise(new StatusAlert(text, StatusAlertSeverity.Danger));

    /// <remarks>
    /// Raised synchronously when the caller is already on the UI thread, posted otherwise.
    /// </remarks>
    public void Raise(StatusAlert alert)
    {
        ArgumentNullException.ThrowIfNull(alert);
        ArgumentException.ThrowIfNullOrWhiteSpace(alert.Text);

        // A call made on the UI thread is shown before Raise returns, and a call from any other
        // thread is shown later, in posting order.
        if (onUiThread())
        {
            show(alert);

            return;
        }

        // The closure captures the alert, and it is validated now, so a bad alert throws at the
        // caller and not on the UI thread.
        post(() => show(alert));
    }
}
