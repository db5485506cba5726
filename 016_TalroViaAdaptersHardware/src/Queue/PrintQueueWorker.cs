using TalroVia.Adapters.Hardware.Transports;
using TalroVia.Application.Printing;
using TalroVia.Core.Capabilities;

namespace TalroVia.Adapters.Hardware.Queue;

/// <summary>
/// Delivers the durable print queue: each pending job, oldest first, to the printer it names, with
/// the outcome written back to the job. A job that fails stays in the store for the next pass.
/// </summary>
public sealed class PrintQueueWorker
{
    /// <summary>How long one job may take to reach its printer.</summary>
    public static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

    /// <summary>How often the queue is drained in the background.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private readonly IPrintJobStore jobs;
    private readonly Func<PrintJob, IReceiptPrinter?> resolve;
    private readonly IPrintFailureSink failures;
    private readonly Func<PrintJob, bool>? isHeld;
    private readonly SemaphoreSlim draining = new(1, 1);

    /// <param name="resolve">The printer a job goes to; null when none can be built for it.</param>
    /// <param name="isHeld">Jobs to leave queued for now (for example while receipt printing is switched off).</param>
    public PrintQueueWorker(IPrintJobStore jobs, Func<PrintJob, IReceiptPrinter?> resolve, IPrintFailureSink failures,
        Func<PrintJob, bool>? isHeld = null)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(resolve);
        ArgumentNullException.ThrowIfNull(failures);
        this.jobs = jobs;
        this.resolve = resolve;
        this.failures = failures;
        this.isHeld = isHeld;
    }

    /// <summary>Drains the queue every <see cref="Interval"/> until the returned handle is disposed.</summary>
    public IAsyncDisposable Start(IScheduler scheduler, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        return scheduler.SchedulePeriodic(Interval, async token => await DrainAsync(token).ConfigureAwait(false), cancellationToken);
    }

    /// <summary>Sends every pending job once and returns how many printed. Passes never overlap.</summary>
    public async Task<int> DrainAsync(CancellationToken cancellationToken = default)
    {
        await draining.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var printed = 0;
            foreach (var job in jobs.Pending())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (isHeld?.Invoke(job) == true)
                {
                    continue;
                }

                var outcome = await SendAsync(job, cancellationToken).ConfigureAwait(false);
                if (outcome.Succeeded)
                {
                    jobs.Record(job.Uid, PrintJobState.Printed, PrintFailureReason.None, string.Empty);
                    printed++;
                    continue;
                }

                jobs.Record(job.Uid, PrintJobState.Failed, outcome.Reason, outcome.Detail);
                failures.Failed(job, outcome);
            }

            return printed;
        }
        catch (Exception fault) when (fault is not OperationCanceledException)
        {
            // A store or printer fault ends this pass; the jobs stay queued for the next one.
            failures.DrainFailed(PrintOutcome.Failed(PrintFailureReason.Unknown, fault.Message));
            return 0;
        }
        finally
        {
            draining.Release();
        }
    }

    private async Task<PrintOutcome> SendAsync(PrintJob job, CancellationToken cancellationToken)
    {
        var printer = resolve(job);
        if (printer is null)
        {
            return PrintOutcome.Failed(PrintFailureReason.NoPrinterConfigured,
                FormattableString.Invariant($"No printer named '{job.TargetName}' is configured for {job.Target}."));
        }

        // A PDF fallback is written under the document's own number, not one shared name.
        if (printer is PdfFileReceiptPrinter pdf && job.BusinessNumber.Length > 0)
        {
            pdf.FileStem = job.BusinessNumber;
        }

        jobs.Record(job.Uid, PrintJobState.Printing, PrintFailureReason.None, string.Empty);
        return await printer.SendAsync(job.Payload, SendTimeout, cancellationToken).ConfigureAwait(false);
    }
}
