using System.IO;
using System.Text.Json;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using System.Text.Json.Serialization;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// The saved stage of a bulk-creation report: what was in the preview when the operator last
/// let go of a keystroke.
/// </summary>
/// <remarks>
/// Both lists exist in the living preview already (a <c>System.Collections.ObjectModel
/// .ObservableCollection</c> holds them), so writing them is copying, never synchronising —
/// the store does not touch the collection and the collection does not touch the store.
/// Only what the operator asked for is kept: a per-row picker passed over is not
/// something the operator decided, and a candidate is saved as what it says on screen — the
/// rows that filled the spreadsheet's blanks were saved before they existed, and on
/// their own carry nothing to make the answer committable.
/// </remarks>
[EditionFeature(Feature.BulkInterchange)]
public sealed record BulkCreateDraft(
    DateTimeOffset SavedAt,
    List<string> ColumnIds,
    List<BulkCreateDraftRow> Rows)
{
    /// <summary>
    /// Draft <c>v = 1</c> carried strings; the decided
    /// answer now crosses as a reference.
    /// </summary>
    public const int FamilyVersion = 2;

    /// <summary>
    /// Defaults to 1 when the JSON has no Version, so older drafts read back as version 1.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>
    /// Nullable so a draft saved without families still deserialises.
    /// </summary>
    public List<BulkCreateDraftFamily>? Families { get; init; }

    /// <summary>
    /// Derived from Rows, so it is kept out of the file.
    /// </summary>
    [JsonIgnore]
    public int RowCount => Rows.Count;
}

[EditionFeature(Feature.BulkInterchange)]
public sealed class BulkCreateDraftStore : IDisposable
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelmeZo", "TalroVia", "bulk-create-draft.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    private readonly string path;
    private readonly ILog log;
    private readonly TimeSpan interval;
    private readonly object gate = new();
    /// <summary>
    /// A separate lock for file access keeps the slow disk write outside gate, so Save never waits
    /// on I/O.
    /// </summary>
    private readonly object fileGate = new();
    private BulkCreateDraft? latest;
    private bool dirty;
    private Timer? timer;
    private DateTimeOffset lastWrite = DateTimeOffset.MinValue;
    private int writes;
    private bool disposed;

    public BulkCreateDraftStore(string? path = null, ILog? log = null, TimeSpan? interval = null)
    {
        this.path = path ?? DefaultPath;
        this.log = log ?? NullLog.Instance;
        this.interval = interval ?? TimeSpan.FromSeconds(1);
    }

    /// <summary>For sizing the tick rate: a thousand-row batch saves on every keystroke.</summary>
    public int WriteCount => Volatile.Read(ref writes);

    public string FilePath => path;

    /// <summary>
    /// Copies and returns at once. The file catches up within <see cref="interval"/>; between
    /// two calls the newer copy simply replaces the older one, so a burst leaves one write.
    /// </summary>
    public void Save(BulkCreateDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            // Only the reference is kept; a later Save replaces it, so a burst within one interval
            // ends in a single write of the newest draft.
            latest = draft;
            dirty = true;
            // A timer already pending will pick up the newer draft; starting another would double
            // the writes.
            if (timer is not null)
            {
                return;
            }

            // The wait is measured from the last timed write: with a one-second interval and a
            // write 0.3 s ago, the wait is 0.7 s; if more than a second has passed, it is due at
            // once.
            var wait = interval - (DateTimeOffset.UtcNow - lastWrite);
            timer = new Timer(_ => OnDue(), null, wait > TimeSpan.Zero ? wait : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Writes the pending copy now; a pending timer would only rewrite the same bytes.</summary>
    public void Flush()
    {
        BulkCreateDraft? pending;
        lock (gate)
        {
            // The timer is cancelled first so it cannot write the same draft a second time.
            timer?.Dispose();
            timer = null;
            pending = dirty ? latest : null;
            dirty = false;
        }

        if (pending is not null)
        {
            // Writes on the caller's thread. lastWrite is left unchanged, so the next Save's wait
            // is still measured from the last timed write.
            Write(pending);
        }
    }

    public BulkCreateDraft? TryRead()
    {
        lock (fileGate)
        {
            try
            {
                // A missing file means no draft and returns null without logging.
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<BulkCreateDraft>(File.ReadAllText(path), Options)
                    : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or JsonException or NotSupportedException)
            {
                // The screen starts empty, which is the correct reading of no draft.
                log.Write(LogLevel.Warning, "bulk_create", "draft_ignored",
                    LogField.Text("exception", exception.GetType().Name));
                return null;
            }
        }
    }

    /// <summary>Nothing to ask after once the work is made or abandoned.</summary>
    public void Clear()
    {
        lock (gate)
        {
            timer?.Dispose();
            timer = null;
            // Any pending draft is dropped before deleting, so a timer cannot recreate the file
            // just removed.
            latest = null;
            dirty = false;
        }

        lock (fileGate)
        {
            try
            {
                File.Delete(path);
                // The temporary file from an interrupted write is removed too. File.Delete does
                // not throw when the file is absent.
                File.Delete(path + ".tmp");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                log.Write(LogLevel.Warning, "bulk_create", "draft_not_removed",
                    LogField.Text("exception", exception.GetType().Name));
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Later Save calls are ignored and a timer already running writes nothing. Flush still
            // writes whatever is pending.
            disposed = true;
            timer?.Dispose();
            timer = null;
        }
    }

    private void OnDue()
    {
        BulkCreateDraft? pending;
        lock (gate)
        {
            timer?.Dispose();
            timer = null;
            // A disposed store drops its pending draft rather than writing it.
            pending = dirty && !disposed ? latest : null;
            dirty = false;
            if (pending is not null)
            {
                lastWrite = DateTimeOffset.UtcNow;
            }
        }

        if (pending is not null)
        {
            lock (fileGate)
            {
                // Rechecked under the file gate: a Clear, or a Flush of a newer draft, that came
                // since the draft was taken has superseded it, and it is not written back.
                lock (gate)
                {
                    if (!ReferenceEquals(latest, pending))
                    {
                        return;
                    }
                }

                Write(pending);
            }
        }
    }

    private void Write(BulkCreateDraft draft)
    {
        lock (fileGate)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var temporary = path + ".tmp";
                // Writing to the .tmp file and then moving it over the target means the real file
                // is always either the old draft or the complete new one, never a partial one.
                File.WriteAllText(temporary, JsonSerializer.Serialize(draft, Options));
                File.Move(temporary, path, true);
                Interlocked.Increment(ref writes);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // One missed second is far better than a crashed cell editor.
                log.Write(LogLevel.Warning, "bulk_create", "draft_not_written",
                    LogField.Text("exception", exception.GetType().Name));
            }
        }
    }
}
