using System.Diagnostics;
using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Transports.Windows;

/// <summary>
/// A receipt printer reached through an installed Windows print queue.
/// </summary>
public sealed class WindowsQueueReceiptPrinter : IReceiptPrinter
{
    /// <summary>Between reads of the queue — often enough that a printer dropping out is noticed.</summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    private readonly string queue;
    private readonly PrinterProfile profile;
    private readonly IWindowsSpooler spooler;
    private readonly Action<TimeSpan> sleep;

    private const uint JobError = 0x00000002;
    private const uint JobOffline = 0x00000020;
    private const uint JobPaperOut = 0x00000040;
    private const uint JobPrinted = 0x00000080;
    private const uint JobDeleted = 0x00000100;
    private const uint JobBlocked = 0x00000200;
    private const uint JobUserIntervention = 0x00000400;
    private const uint JobComplete = 0x00001000;

    private const uint PrinterError = 0x00000002;
    private const uint PrinterPaperOut = 0x00000010;
    private const uint PrinterOffline = 0x00000080;
    private const uint PrinterNotAvailable = 0x00001000;
    private const uint PrinterUserIntervention = 0x00100000;

    /// <summary>The queue no longer exists, i.e. <c>ERROR_INVALID_PRINTER_NAME</c>.</summary>
    private const int InvalidPrinterName = 1801;

    /// <param name="spooler">The port Windows is reached through.</param>
    /// <param name="sleep">Called between polls of the queue; defaults to <see cref="Thread.Sleep(TimeSpan)"/>.</param>
    public WindowsQueueReceiptPrinter(
        string name,
        string queue,
        PrinterProfile profile,
        IWindowsSpooler spooler,
        Action<TimeSpan>? sleep = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(queue);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(spooler);
        Name = name;
        this.queue = queue;
        this.profile = profile;
        this.spooler = spooler;
        // Tests can pass a no-op here so the poll loop runs without waiting.
        this.sleep = sleep ?? Thread.Sleep;
    }

    public string Name { get; }
    public PrintTargetKind Target => PrintTargetKind.EscPosWindowsQueue;

    /// <summary>
    /// Hands the rendered payload to the driver and waits, on a background task,
    /// until the driver reports the job off the queue or one of the
    /// out-of-paper / offline / error states a receipt job can be in.
    /// </summary>
    /// <returns>
    /// Never throws for a printer fault: paper-out, offline, and a
    /// <paramref name="timeout"/> are typed in <see cref="PrintOutcome"/> so the
    /// supervisor's breaker and the dashboard can act on the cause.
    /// </returns>
    public Task<PrintOutcome> SendAsync(ReadOnlyMemory<byte> payload, TimeSpan timeout, CancellationToken cancellationToken = default) =>
        AttemptAsync(payload, timeout, cancellationToken);

    public Task<PrintOutcome> KickDrawerAsync(TimeSpan timeout, CancellationToken cancellationToken = default) =>
        profile.DrawerAttached
            ? AttemptAsync(EscPosRenderer.DrawerKick(profile.DrawerKickPulseMilliseconds), timeout, cancellationToken)
            : Task.FromResult(PrintOutcome.Failed(
                PrintFailureReason.DeviceFault,
                "No drawer is wired to this printer's kick port."));

    /// <summary>
    /// The blocking submit-and-poll loop, run on a dedicated background thread.
    /// </summary>
    internal PrintOutcome Run(ReadOnlyMemory<byte> payload, TimeSpan timeout)
    {
        var started = Stopwatch.GetTimestamp();
        var submitted = this.spooler.Submit(this.queue, "TalroVia receipt", payload);
        // A job id of zero means Windows took nothing, so there is nothing to poll or delete.
        if (submitted.JobId == 0)
        {
            return submitted.Win32Error switch
            {
                InvalidPrinterName => PrintOutcome.Failed(
                    PrintFailureReason.PrinterOffline,
                    FormattableString.Invariant($"Windows has no printer called '{this.queue}' any more.")),
                1804 => PrintOutcome.Failed(
                    PrintFailureReason.DriverRejectsRawCommands,
                    FormattableString.Invariant($"The driver of '{this.queue}' refused RAW data (ERROR_INVALID_DATATYPE).")),
                _ => PrintOutcome.Failed(
                    PrintFailureReason.QueueUnavailable,
                    FormattableString.Invariant($"Windows refused the job for '{this.queue}' (Win32 error {submitted.Win32Error}).")),
            };
        }

        for (;;)
        {
            var state = this.spooler.Poll(this.queue, submitted.JobId);
            // A job that is gone from the queue without the deleted bit counts as printed. Success
            // is checked before any fault bit, so a job that printed while the printer also flags
            // an error still succeeds.
            if (!state.Exists || (state.JobStatus & (JobPrinted | JobComplete)) is not 0)
            {
                return PrintOutcome.Success;
            }

            // Checked before Fault so a job cancelled in Windows is not deleted again or reported
            // as a printer fault.
            if ((state.JobStatus & JobDeleted) is not 0)
            {
                // Cancelled in Windows, which is not a fault — but the caller still
                // has a job that did not print, and shouldn't pretend otherwise.
                return PrintOutcome.Failed(PrintFailureReason.QueueUnavailable, "The job was deleted in Windows before it printed.");
            }
            // Faults end the wait at once instead of running out the timeout, since these states
            // will not clear on their own.
            if (Fault(state) is { } faulted)
            {
                return GiveUp(submitted.JobId, faulted, state);
            }
            // Checked only after a poll, so the loop always reads the state at least once, even
            // with a zero timeout.
            if (Stopwatch.GetElapsedTime(started) >= timeout)
            {
                return GiveUp(
                    submitted.JobId,
                    (state.PrinterStatus & (PrinterOffline | PrinterNotAvailable)) is not 0
                        ? PrintFailureReason.PrinterOffline
                        : PrintFailureReason.TimedOut,
                    state);
            }

            this.sleep(PollInterval);
        }
    }

    /// <summary>
    /// Whether Windows reports the job or the printer in a state that will not
    /// resolve on its own.
    /// </summary>
    private static PrintFailureReason? Fault(SpooledJobState state)
    {
        var job = state.JobStatus;
        var printer = state.PrinterStatus;

        // Order sets priority when several bits are set: paper-out, then offline, then general
        // fault.
        if ((job & JobPaperOut) is not 0 || (printer & PrinterPaperOut) is not 0)
        {
            return PrintFailureReason.OutOfPaper;
        }

        if ((job & JobOffline) is not 0 || (printer & (PrinterOffline | PrinterNotAvailable)) is not 0)
        {
            return PrintFailureReason.PrinterOffline;
        }

        if ((job & (JobError | JobBlocked | JobUserIntervention)) is not 0 ||
            (printer & (PrinterError | PrinterUserIntervention)) is not 0)
        {
            return PrintFailureReason.DeviceFault;
        }

        return null;
    }

    private PrintOutcome GiveUp(int jobId, PrintFailureReason reason, SpooledJobState state)
    {
        var detail = FormattableString.Invariant(
            $"Windows job {jobId} on '{this.queue}': job status 0x{state.JobStatus:X}, printer status 0x{state.PrinterStatus:X}.");

        // A job that could not be removed may still print later, so it is reported as
        // SpoolRejected instead of the cause found.
        if (!this.spooler.Delete(this.queue, jobId))
        {
            return PrintOutcome.Failed(PrintFailureReason.HeldByWindows, $"{detail} Windows would not delete it.");
        }

        return PrintOutcome.Failed(reason, $"{detail} Deleted from the Windows queue.");
    }

    private async Task<PrintOutcome> AttemptAsync(ReadOnlyMemory<byte> payload, TimeSpan timeout, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Copied so the background thread never reads caller memory after this method has returned
        // on the outer timeout.
        var bytes = payload.ToArray();

        // LongRunning gives the blocking poll loop its own thread instead of tying up a pool
        // thread. CancellationToken.None means a started loop always runs to its own end, even
        // after the caller cancels.
        var background = Task.Factory.StartNew(
            () => Run(bytes, timeout),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        // The outer wait is twice the poll timeout, so Run's own timeout and delete normally
        // finish first; this only fires when a spooler call itself hangs. With a 5 s timeout, Run
        // gives up near 5 s and this fires at 10 s.
        var first = await Task.WhenAny(background, Task.Delay(timeout + timeout, cancellationToken))
            .ConfigureAwait(false);

        // Cancellation throws rather than returning an outcome, even if the job already finished.
        cancellationToken.ThrowIfCancellationRequested();
        if (first != background)
        {
            return PrintOutcome.Failed(
                PrintFailureReason.HeldByWindows,
                FormattableString.Invariant($"Windows did not answer for '{this.queue}' within {(timeout + timeout).TotalSeconds:0.#} s; it may still hold the job."));
        }

        return await background.ConfigureAwait(false);
    }
}
