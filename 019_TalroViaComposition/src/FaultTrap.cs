using Avalonia.Threading;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Composition;

/// <summary>
/// Sends the three places a .NET exception can disappear into the application log.
/// </summary>
internal static class FaultTrap
{
    /// <summary>
    /// The category every line from here lives under.
    /// </summary>
    public const string Area = "app.fault";

    /// <summary>
    /// The most of one fault's text that a line keeps.
    /// </summary>
    private const int DetailLimit = 6_000;

    /// <summary>
    /// The collector's cadence.
    /// </summary>
    internal static readonly TimeSpan CollectEvery = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Whether the collector runs; it does not.
    /// </summary>
    private static bool Collects => false;

    /// <summary>
    /// Until Install runs, Record writes to NullLog and the lines are lost.
    /// </summary>
    private static Func<ILog> log = () => NullLog.Instance;

    /// <summary>Wires all three handlers and routes synchronous faults to the application log.</summary>
    /// <remarks>
    /// The source is read on every fault rather than captured once, so a log that is set up
    /// after this call still receives the lines.
    /// </remarks>
    public static void Install(Func<ILog> source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The delegate is stored and not called here, so every Record asks for the log again when
        // it runs.
        log = source;
        // Faults raised through Faults go to the same log at Error level, tagged with the origin
        // text the caller passed.
        Faults.Sink = (failure, origin) => Record(LogLevel.Error, "fault_reported", failure, LogField.Text("source", origin));

        // Fires for terminating faults too, so this is the line that survives a crash.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Record(
            LogLevel.Critical, "process_crash", e.ExceptionObject as Exception, LogField.Flag("terminating", e.IsTerminating));

        // A faulted task that nobody observes is otherwise swallowed silently; the log is the
        // only place left that learns of it.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Record(LogLevel.Error, "task_failed_unobserved", e.Exception.Flatten());
            // Marking the fault observed keeps the runtime's own escalation policy from acting on
            // it after it has been logged.
            e.SetObserved();
        };
    }

    /// <summary>
    /// Attaches after the UI toolkit has started, because the dispatcher does not exist before it.
    /// </summary>
    public static void HookDispatcher() => Dispatcher.UIThread.UnhandledException += (_, e) =>
    {
        // The handler logs the fault but does not set Handled, so what happens next is left to the
        // dispatcher.
        Record(LogLevel.Critical, "ui_thread_error", e.Exception);
    };

    /// <summary>
    /// One line that names the log folder.
    /// </summary>
    public static void Announce(string logFolder) => log().Write(LogLevel.Information, Area, "listening",
        LogField.Text("log_folder", logFolder),
        LogField.Flag("collects_every_20s", Collects));

    private static void Record(LogLevel level, string name, Exception? failure, params ReadOnlySpan<LogField> extra)
    {
        // Record runs inside crash and task handlers, so any exception from building or writing
        // the line is dropped here.
        try
        {
            var text   = failure?.ToString() ?? string.Empty;
            // A fault's full text is cut to 6,000 characters; a 9,000-character trace keeps only
            // its first 6,000.
            var detail = text.Length <= DetailLimit ? text : text[..DetailLimit];

            // The three fixed fields stay on the stack.
            Span<LogField> fixedFields =
            [
                LogField.Text("type", failure?.GetType().FullName),
                LogField.Text("message", failure?.Message),
                LogField.Text("detail", detail),
            ];

            // With no extra fields, the stack span goes to the log as it is and nothing is
            // allocated.
            if (extra.IsEmpty) { log().Write(level, Area, name, fixedFields); return; }

            // With extra fields, one array holds the three fixed fields and then the extras, e.g.
            // 3 + 1 = 4 entries for a crash.
            var combined = new LogField[fixedFields.Length + extra.Length];
            fixedFields.CopyTo(combined);
            extra.CopyTo(combined.AsSpan(fixedFields.Length));
            log().Write(level, Area, name, combined);
        }
        catch (Exception) { /* logging a fault must never raise one */ }
    }
}
