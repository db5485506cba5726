/*
 * Injectable capability for running, delaying and iterating asynchronous work, each method taking
 * an optional cancellation token and each work delegate receiving a CancellationToken.
 */
namespace TalroVia.Core.Capabilities;

public interface IScheduler
{
    Task Run(Func<CancellationToken, Task> work, CancellationToken cancellationToken = default);

    Task<TResult> Run<TResult>(Func<CancellationToken, Task<TResult>> work, CancellationToken cancellationToken = default);

    Task Delay(TimeSpan duration, CancellationToken cancellationToken = default);

    Task ForEach<TItem>(IEnumerable<TItem> source, Func<TItem, CancellationToken, Task> body, CancellationToken cancellationToken = default);

    /// <summary>
    /// The periodic schedule is handed back as an IAsyncDisposable.
    /// </summary>
    IAsyncDisposable SchedulePeriodic(TimeSpan interval, Func<CancellationToken, Task> work, CancellationToken cancellationToken = default);
}
