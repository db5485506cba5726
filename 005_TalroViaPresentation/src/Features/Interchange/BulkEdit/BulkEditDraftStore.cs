using System.Text.Json;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// Writes the bulk-edit session to disk as the operator works, so a crash or a power
/// cut does not take the unsaved edits with it.
///
/// <para>Debounced rather than written per keystroke: at most one write per interval
/// (a second by default), always of the latest state handed in.</para>
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed class BulkEditDraftStore : IDisposable
{
    /// <summary>
    /// Compact output keeps each debounced write small. The same options are used for reading, so a
    /// draft reads back with the settings it was written with.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    private readonly string path;
    private readonly ILog log;
    private readonly TimeSpan interval;
    /// <summary>
    /// Guards the in-memory state: latest, dirty, timer, disposed and lastWrite. File access has
    /// its own gate so that no disk I/O runs while this lock is held.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Serialises Write, Clear and TryRead on the file. A read never sees a half-moved file, and a
    /// delete cannot interleave with a write.
    /// </summary>
    private readonly object fileGate = new();
    private BulkEditDraft? latest;
    private bool dirty;
    private Timer? timer;
    private int writes;
    /// <summary>
    /// Set to 1 while a timer-driven write is in flight, so that Flush can wait for it. It is
    /// written with Volatile because Flush reads it outside any lock.
    /// </summary>
    private int timerWriting;
    private bool disposed;
    private DateTimeOffset lastWrite = DateTimeOffset.MinValue;

    public BulkEditDraftStore(string? path = null, ILog? log = null, TimeSpan? interval = null)
    {
        this.path = path ?? DefaultPath;
        this.log = log ?? NullLog.Instance;
        this.interval = interval ?? TimeSpan.FromSeconds(1);
    }

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelmeZo", "TalroVia", "bulk-edit-draft.json");

    public string FilePath => path;

    /// <summary>Writes since construction, for assertions: the debounce is a thing to prove.</summary>
    public int WriteCount => Volatile.Read(ref writes);

    public void Save(BulkEditDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        lock (gate)
        {
            if (disposed) return;
            latest = draft;
            dirty = true;

            // One timer is re-armed rather than one per save: the operator types far
            // faster than the interval, and an armed timer that finds nothing dirty
            // is cheaper than a timer per keystroke.
            if (timer is not null) return;

            // The first save after a quiet spell is written at once, because the wait clamps to
            // zero. With a one-second interval and a write 300 ms ago, the timer fires in 700 ms.
            var wait = interval - (DateTimeOffset.UtcNow - lastWrite);
            timer = new Timer(
                _ => OnDue(),
                null,
                wait > TimeSpan.Zero ? wait : TimeSpan.Zero,
                Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Writes anything pending now and stops the debounce.
    /// </summary>
    public void Flush()
    {
        // The draft is taken under the gate and written outside it, so Save is never blocked
        // behind disk I/O.
        BulkEditDraft? pending;
        lock (gate)
        {
            timer?.Dispose();
            timer = null;
            pending = dirty ? latest : null;
            dirty = false;
        }

        if (pending is not null)
        {
            Write(pending);
            return;
        }

        // Nothing new, but the timer may be mid-write: Dispose only removes the timer
        // from the queue, so an in-flight OnDue goes on to Write after we return. A caller
        // that follows Flush with Clear() must have Clear win.
        for (var spins = 0; Volatile.Read(ref timerWriting) != 0 && spins < 2000; spins++)
            Thread.Sleep(1);
    }

    /// <summary>
    /// The draft on disk, or null where there is none. A corrupt file is not an
    /// error worth surfacing: it is logged and no restore is offered.
    /// </summary>
    public BulkEditDraft? TryRead()
    {
        lock (fileGate)
        {
            try
            {
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<BulkEditDraft>(File.ReadAllText(path), Options)
                    : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or JsonException or NotSupportedException)
            {
                log.Write(LogLevel.Warning, "bulk_edit", "draft_ignored",
                    LogField.Text("exception", exception.GetType().Name));
                return null;
            }
        }
    }

    /// <summary>Forget it: the operator applied the draft, or deliberately discarded it.</summary>
    public void Clear()
    {
        lock (gate)
        {
            timer?.Dispose();
            timer = null;
            latest = null;
            dirty = false;
        }

        // Same gate as Write: an in-flight OnDue was woken before this Clear and would
        // otherwise serialise its stale state and resurrect the draft just removed.
        lock (fileGate)
        {
            try
            {
                File.Delete(path);
                // The temporary file is removed too, in case a write failed between WriteAllText
                // and Move.
                File.Delete(path + ".tmp");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                log.Write(LogLevel.Warning, "bulk_edit", "draft_not_removed",
                    LogField.Text("exception", exception.GetType().Name));
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // After this, Save ignores new drafts and OnDue writes nothing. Dispose does not
            // flush, so pending work is written only if Flush runs first.
            disposed = true;
            timer?.Dispose();
            timer = null;
        }
    }

    private void OnDue()
    {
        BulkEditDraft? pending;
        lock (gate)
        {
            // The timer is one-shot. Dropping it here lets the next Save arm a fresh timer instead
            // of finding a spent one.
            timer?.Dispose();
            timer = null;
            pending = dirty && !disposed ? latest : null;
            dirty = false;

            // Marked inside the lock, together with taking the pending draft, so a Flush
            // that finds nothing pending still sees this write in flight and waits for it.
            if (pending is not null)
            {
                // The stamp is taken before the write. The next Save measures its wait from the
                // moment this write started.
                lastWrite = DateTimeOffset.UtcNow;
                Volatile.Write(ref timerWriting, 1);
            }
        }

        if (pending is not null)
            try
            {
                // Rechecked under the file gate: a Flush or Clear that reached the file first has
                // superseded this draft, and writing it now would put older state on disk.
                lock (fileGate)
                {
                    lock (gate)
                    {
                        if (!ReferenceEquals(latest, pending)) return;
                    }
                    Write(pending);
                }
            }
            finally { Volatile.Write(ref timerWriting, 0); }
    }

    private void Write(BulkEditDraft draft)
    {
        lock (fileGate)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                // Write-then-move: a crash mid-write leaves the previous draft readable
                // rather than a half-written file that parses as nothing.
                var temporary = path + ".tmp";
                // The temporary name is shared by every writer. fileGate is what keeps two writes
                // from clobbering it.
                File.WriteAllText(temporary, JsonSerializer.Serialize(draft, Options));
                File.Move(temporary, path, overwrite: true);
                Interlocked.Increment(ref writes);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A draft that cannot be written costs a restore; failing the screen over
                // it would cost more.
                log.Write(LogLevel.Warning, "bulk_edit", "draft_not_written",
                    LogField.Text("exception", exception.GetType().Name));
            }
        }
    }
}
