using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Avalonia.Threading;

namespace TalroVia.Presentation;

/// <summary>
/// Where a view's event handlers hand the tasks they start and cannot await: key, click and link
/// handlers return void. A task handed here is never left unobserved; what happens to its fault
/// is the method's name.
/// </summary>
public static class ViewTasks
{
    /// <summary>
    /// Lets the task run; a fault is written to the trace, naming the file that started it, and is
    /// then raised on the UI thread so the application's own fault handling sees it. A cancelled
    /// task is not a fault.
    /// </summary>
    public static void Observe(Task task, [CallerFilePath] string origin = "")
    {
        ArgumentNullException.ThrowIfNull(task);
        _ = task.ContinueWith(
            static (finished, state) => Raise(finished.Exception!, (string)state!, onUiThread: true),
            origin,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>The same as <see cref="Observe"/>: the fault is traced and raised on the UI thread.</summary>
    public static void ObserveAndRethrow(Task task, [CallerFilePath] string origin = "") => Observe(task, origin);

    /// <summary>
    /// Lets the task run; a fault is raised on the synchronisation context of the caller (the UI
    /// thread when called from a handler), or on the UI thread when there is none.
    /// </summary>
    public static void ObserveOnCurrentContext(Task task, [CallerFilePath] string origin = "")
    {
        ArgumentNullException.ThrowIfNull(task);
        var context = SynchronizationContext.Current;
        if (context is null)
        {
            Observe(task, origin);
            return;
        }

        _ = task.ContinueWith(
            finished =>
            {
                var fault = finished.Exception!;
                Trace.TraceError($"A view task started in {origin} failed: {fault.GetBaseException()}");
                context.Post(static state => ExceptionDispatchInfo.Throw(((AggregateException)state!).GetBaseException()), fault);
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Lets the task run and keeps a fault out of the way: it is written to the trace and goes no
    /// further, for work whose failure the next attempt repeats anyway.
    /// </summary>
    public static void ObserveAndDrop(Task task, [CallerFilePath] string origin = "")
    {
        ArgumentNullException.ThrowIfNull(task);
        _ = task.ContinueWith(
            static (finished, state) => Raise(finished.Exception!, (string)state!, onUiThread: false),
            origin,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static void Raise(AggregateException fault, string origin, bool onUiThread)
    {
        var cause = fault.GetBaseException();
        Trace.TraceError($"A view task started in {origin} failed: {cause}");
        if (onUiThread)
        {
            Dispatcher.UIThread.Post(() => ExceptionDispatchInfo.Throw(cause));
        }
    }
}
