using Avalonia.Collections;
using Avalonia.Threading;

namespace TalroVia.Presentation.Status;

/// <summary>
/// The toast stack the shell mounts over the status strip.
/// </summary>
public sealed class ToastHost : IDisposable
{
    /// <summary>How long a plain toast stays on screen.</summary>
    public static TimeSpan Lifetime { get; } = TimeSpan.FromSeconds(4);

    /// <summary>A toast with a link stays longer, so there is time to press it.</summary>
    public static TimeSpan LinkLifetime { get; } = TimeSpan.FromSeconds(10);

    /// <summary>The most toasts shown at once.</summary>
    public const int MaxVisible = 2;

    /// <summary>
    /// Only the plain-toast lifetime is injected; linked toasts always use LinkLifetime.
    /// </summary>
    private readonly TimeSpan lifetime;

    /// <summary>
    /// Arms one timer per entry. Injected so the eviction order, the lifetime and the timer
    /// cancellation are testable without an Avalonia dispatcher.
    /// </summary>
    private readonly Func<TimeSpan, Action, IDisposable> schedule;

    /// <summary>
    /// Holds a timer handle only for entries still shown; Remove and Dispose drop the handle
    /// together with the entry.
    /// </summary>
    private readonly Dictionary<long, IDisposable> timers = new();
    private long nextId;

    public ToastHost(TimeSpan lifetime, Func<TimeSpan, Action, IDisposable> schedule)
    {
        // A zero or negative lifetime would dismiss a toast as soon as it is raised.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(lifetime, TimeSpan.Zero);
        ArgumentNullException.ThrowIfNull(schedule);

        this.lifetime = lifetime;
        this.schedule = schedule;
    }

    /// <summary>Supplies the link label for a toast that names a folder. When unset or empty,
    /// the toast is shown as plain text without a link.</summary>
    public Func<string>? FolderLinkText { get; set; }

    /// <summary>The toasts currently shown, oldest first.</summary>
    public AvaloniaList<ToastEntry> Entries { get; } = new();

    /// <summary>
    /// Background priority lets dismissals wait behind input and rendering work.
    /// </summary>
    public static ToastHost OnDispatcher() =>
        new(Lifetime, static (delay, action) =>
            DispatcherTimer.RunOnce(action, delay, DispatcherPriority.Background));

    public void Raise(StatusAlert alert)
    {
        ArgumentNullException.ThrowIfNull(alert);
        ArgumentException.ThrowIfNullOrWhiteSpace(alert.Text);

        // Split may find no folder, in which case folderPath is null and the toast stays plain.
        var (text, folderPath) = ToastPaths.Split(alert.Text);

        string linkText;
        if (folderPath is null)
        {
            linkText = string.Empty;
        }
        else
        {
            linkText = FolderLinkText?.Invoke() ?? string.Empty;
        }

        // Without a label the link cannot be shown, so the unsplit alert text is shown and the
        // folder is dropped, which also gives it the short lifetime.
        if (linkText.Length == 0)
        {
            text = alert.Text;
            folderPath = null;
        }

        // Latest wins, an immediate repeat never stacks.
        for (var i = Entries.Count - 1; i >= 0; i--)
        {
            // The match is on the displayed text, ordinal and case-sensitive, so the same text at
            // another severity still replaces the older toast.
            if (string.Equals(Entries[i].Text, text, StringComparison.Ordinal))
            {
                Remove(i);
            }
        }

        // The oldest is evicted first, leaving room for the new entry; with MaxVisible 2, a third
        // distinct toast removes the first.
        while (Entries.Count >= MaxVisible)
        {
            Remove(0);
        }

        // Ids start at 1 and are never reused, so a late timer cannot dismiss a newer toast.
        var id = ++nextId;
        Entries.Add(new ToastEntry(id, text, alert.Severity, folderPath, linkText));

        // The timer is stored under the new id; if it fires after eviction, Dismiss finds nothing
        // and returns.
        timers[id] = schedule(folderPath is null ? lifetime : LinkLifetime, () => Dismiss(id));
    }

    /// <remarks>
    /// A no-op rather than a throw when the entry is already gone.
    /// </remarks>
    public void Dismiss(long id)
    {
        // Ids are unique, so stopping at the first match is enough.
        for (var i = 0; i < Entries.Count; i++)
        {
            if (Entries[i].Id == id)
            {
                Remove(i);

                return;
            }
        }
    }

    /// <remarks>
    /// The timers are released, not forgotten: dropping the handle leaves them counting.
    /// </remarks>
    public void Dispose()
    {
        foreach (var timer in timers.Values)
        {
            timer.Dispose();
        }

        timers.Clear();
        Entries.Clear();
    }

    private void Remove(int index)
    {
        // The timer is disposed before the entry goes, so an evicted toast leaves no timer
        // running.
        if (timers.Remove(Entries[index].Id, out var timer))
        {
            timer.Dispose();
        }

        Entries.RemoveAt(index);
    }
}
