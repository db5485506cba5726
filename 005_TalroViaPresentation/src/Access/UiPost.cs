using System;
using System.Threading;

namespace TalroVia.Presentation.Access;

/// <summary>
/// Runs work on the thread that created it: callbacks from timers and background tasks are posted to the
/// synchronisation context captured at construction (the UI thread's), or run at once where there is none.
/// </summary>
public sealed class UiPost
{
    private readonly SynchronizationContext? context = SynchronizationContext.Current;

    /// <summary>Runs <paramref name="work"/> on the captured context.</summary>
    public void Run(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (context is null || ReferenceEquals(SynchronizationContext.Current, context))
        {
            work();
            return;
        }

        context.Post(static state => ((Action)state!)(), work);
    }
}
