using Avalonia.Threading;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The status row's one alert slot: raised items queue and each shows for a while in turn, never
/// displacing the one on show; a pinned condition alert shows whenever no raised item stands.
/// </summary>
public sealed class StatusAlertSlot : IDisposable
{
    /// <summary>How long a raised item holds the slot before the next one takes it.</summary>
    public static TimeSpan Lifetime { get; } = TimeSpan.FromSeconds(4);

    private readonly TimeSpan lifetime;

    /// <summary>Arms the timer that ends the front item's turn; injected so tests need no dispatcher.</summary>
    private readonly Func<TimeSpan, Action, IDisposable> schedule;

    private readonly Queue<StatusAlert> waiting = new();
    private StatusAlert? shown;
    private StatusAlert? condition;
    private IDisposable? timer;

    /// <summary>A slot whose items take turns on the UI dispatcher.</summary>
    public StatusAlertSlot()
        : this(Lifetime, static (delay, action) => DispatcherTimer.RunOnce(action, delay, DispatcherPriority.Background))
    {
    }

    /// <summary>A slot whose items each hold it for <paramref name="lifetime"/>, timed by <paramref name="schedule"/>.</summary>
    public StatusAlertSlot(TimeSpan lifetime, Func<TimeSpan, Action, IDisposable> schedule)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(lifetime, TimeSpan.Zero);
        ArgumentNullException.ThrowIfNull(schedule);
        this.lifetime = lifetime;
        this.schedule = schedule;
    }

    /// <summary>Raised whenever <see cref="Current"/> may have changed.</summary>
    public event EventHandler? Changed;

    /// <summary>The item on show: the raised one whose turn it is, else the condition alert, else none.</summary>
    public StatusAlert? Current => shown ?? condition;

    /// <summary>Queues <paramref name="alert"/>; it shows once the items before it have had their turn.</summary>
    public void Raise(StatusAlert alert)
    {
        ArgumentNullException.ThrowIfNull(alert);
        // The same words already on show or waiting are not queued twice.
        if (alert == shown || waiting.Contains(alert)) return;
        waiting.Enqueue(alert);
        if (shown is null) ShowNext();
    }

    /// <summary>Pins <paramref name="alert"/> as the condition alert, or clears it when null.</summary>
    public void SetCondition(StatusAlert? alert)
    {
        if (alert == condition) return;
        condition = alert;
        if (shown is null) Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Stops the running turn and forgets every raised item.</summary>
    public void Dispose()
    {
        timer?.Dispose();
        timer = null;
        waiting.Clear();
        shown = null;
    }

    private void ShowNext()
    {
        timer?.Dispose();
        timer = null;
        shown = waiting.Count > 0 ? waiting.Dequeue() : null;
        if (shown is not null) timer = schedule(lifetime, ShowNext);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
