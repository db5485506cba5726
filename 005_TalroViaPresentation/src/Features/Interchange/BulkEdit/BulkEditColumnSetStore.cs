using System.Globalization;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using static TalroVia.Core.Diagnostics.LogField;
using System.Text.Json;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// Presentation preference file for visible bulk-edit columns, row height, frozen columns
/// and title width.
/// </summary>
[EditionFeature(Feature.InterchangeCapture)]
public sealed partial class BulkEditColumnSetStore
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelmeZo", "TalroVia", "bulk-edit-columns.json");

    /// <summary>The bulk-create view uses its own preference record, in a separate file
    /// beside the bulk editor's, so the two remember different column sets and row
    /// heights.</summary>
    public static string BulkCreateDefaultPath { get; } = Path.Combine(
        Path.GetDirectoryName(DefaultPath)!, "bulk-create-columns.json");

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string path;
    private readonly string? legacyPath;
    private readonly bool ownsNumericIdsOnly;
    private readonly ILog log;
    private readonly object gate = new();
    private BulkEditColumnPreferences? current;
    private IReadOnlyList<BulkEditSavedColumnSet> hiddenSets = [];
    private Task writes = Task.CompletedTask;

    public BulkEditColumnSetStore(string? path = null, ILog? log = null)
        : this(path ?? DefaultPath, null, true, log) { }

    private BulkEditColumnSetStore(string path, string? legacyPath, bool ownsNumericIdsOnly, ILog? log)
    {
        this.path = path;
        this.legacyPath = legacyPath;
        this.ownsNumericIdsOnly = ownsNumericIdsOnly;
        this.log = log ?? NullLog.Instance;
    }

    /// <summary>The resolved path of the preference file.</summary>
    public string FilePath => path;

    /// <summary>The bulk-create view's own preference record. Without an explicit path it
    /// uses <see cref="BulkCreateDefaultPath"/> and names the bulk-edit file as its legacy
    /// source.</summary>
    public static BulkEditColumnSetStore ForBulkCreate(string? path = null, ILog? log = null,
        string? legacyPath = null)
        => new(path ?? BulkCreateDefaultPath, legacyPath ?? (path is null ? DefaultPath : null), false, log);

    /// <summary>
    /// For example, column 12 with no qualifier becomes "12". With a qualifier it becomes "12:"
    /// followed by the Guid's 32 hex digits without dashes, formatted invariantly so ids match
    /// across cultures.
    /// </summary>
    public static string ColumnId(BulkEditColumnKey key)
        => key.Qualifier is not { } qualifier
            ? ((int)key.Column).ToString(CultureInfo.InvariantCulture)
            : $"{(int)key.Column}:{qualifier:N}";

    /// <summary>
    /// This loads the file off the calling thread, so a later Read returns the cached value without
    /// blocking.
    /// </summary>
    public Task PrepareAsync() => Task.Run(() => Read());

    public BulkEditColumnPreferences Read()
    {
        // The lock makes concurrent first callers share one file read and one cached result.
        lock (gate)
            return current ??= ReadFile();
    }

    public void Save(BulkEditColumnPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        lock (gate)
        {
            // The file is read before the first write, so Read never replaces the newer in-memory
            // value with stale disk contents.
            current ??= ReadFile();
            Keep(preferences);
        }
    }

    /// <summary>Removes the saved set of that name (names match ignoring case) and saves;
    /// false when there is no such set.</summary>
    public bool Delete(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        lock (gate)
        {
            current ??= ReadFile();
            var kept = current.Sets
                .Where(set => !string.Equals(set.Name, name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (kept.Count == current.Sets.Count)
                return false;
            Keep(current with { Sets = kept });
            return true;
        }
    }

    /// <summary>
    /// This returns the tail of the write chain as it stands now. Saves made after this call are
    /// not awaited.
    /// </summary>
    public Task WhenIdle() { lock (gate) return writes; }

    private void Keep(BulkEditColumnPreferences preferences)
    {
        current = preferences;
        var hidden = hiddenSets;
        // Writes are chained so files reach disk in Save order and the last save wins. The hidden
        // sets are captured under the lock, so a later change cannot alter a write already queued.
        // ContinueWith runs even if an earlier write faulted.
        writes = writes.ContinueWith(
            _ => WriteFile(preferences, hidden),
            TaskScheduler.Default);
    }

    /// <summary>Bulk edit's saved sets are recognized by numeric column ids, so two editor
    /// views can share one preference record without treating each other's sets as stale.
    /// The optional qualifier is bulk creation's file identity; its "12:guid" set ids keep
    /// qualifier and column together while the ordinary column portion remains numeric.</summary>
    private static bool IsBulkEditSet(BulkEditSavedColumnSet set)
        => set.Columns.All(IsBulkEditId);

    private static bool IsBulkEditId(string id)
    {
        // Only the part before the first colon must be all ASCII digits. A colon must also be
        // followed by something. So "12" and "12:x" pass, while "12:", ":x", "" and "a1" fail.
        var separator = id.IndexOf(':', StringComparison.Ordinal);
        var column = separator < 0 ? id : id[..separator];
        return column.Length > 0 && column.All(char.IsAsciiDigit) &&
               (separator < 0 || separator < id.Length - 1);
    }

    /// <summary>
    /// The preferences on disk: this view's own file, else its legacy source, else the defaults.
    /// Sets that belong to the other editor view are kept aside, so they are written back untouched.
    /// </summary>
    private BulkEditColumnPreferences ReadFile()
    {
        var file = File.Exists(path) ? path
            : legacyPath is not null && File.Exists(legacyPath) ? legacyPath : null;
        if (file is null)
            return BulkEditColumnPreferences.Default;
        BulkEditColumnPreferences read;
        try
        {
            read = ParseFile(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            log.Write(LogLevel.Warning, "bulk_edit", "columns_file_not_read", Text("exception", error.GetType().Name));
            return BulkEditColumnPreferences.Default;
        }
        var own = new List<BulkEditSavedColumnSet>();
        var other = new List<BulkEditSavedColumnSet>();
        foreach (var set in read.Sets)
            (IsBulkEditSet(set) == ownsNumericIdsOnly ? own : other).Add(set);
        // The legacy file's other sets stay in that file; only this view's own file carries them.
        hiddenSets = file == path ? other : [];
        return read with { Sets = own };
    }

    private static BulkEditColumnPreferences ParseFile(string file)
    {
        var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(file), Options);
        // A file holding only JSON null yields the defaults instead of failing.
        if (stored is null)
            return BulkEditColumnPreferences.Default;
        // Unknown row heights fall back to the default of 36.
        var rowHeight = stored.RowHeight is 32 or 36 or 40 ? stored.RowHeight : 36.0;
        // Drop malformed entries — a set without a name could never be selected again.
        var sets = new List<BulkEditSavedColumnSet>();
        foreach (var set in stored.Sets ?? [])
        {
            // Sets with no columns are dropped as well, since selecting one would show nothing.
            if (string.IsNullOrWhiteSpace(set.Name) || set.Columns is not { Count: > 0 })
                continue;
            sets.Add(new BulkEditSavedColumnSet(set.Name, [.. set.Columns]));
        }
        // A title width outside 60–600 falls back to 0.
        var titleWidth = stored.TitleWidth is >= 60 and <= 600 ? stored.TitleWidth : 0;
        return new BulkEditColumnPreferences(
            stored.LastSet, rowHeight, stored.FrozenColumns is 1 ? 1 : 0, sets, titleWidth);
    }

    private void WriteFile(
        BulkEditColumnPreferences preferences, IReadOnlyList<BulkEditSavedColumnSet> hidden)
    {
        try
        {
            // A bare file name has no directory part, so there is nothing to create.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            var document = new Stored
            {
                LastSet = preferences.LastSet,
                RowHeight = preferences.RowHeight,
                FrozenColumns = preferences.FrozenColumns,
                TitleWidth = preferences.TitleWidth,
                Sets = [.. preferences.Sets.Concat(hidden).Select(set => new StoredSet
                {
                    Name = set.Name,
                    Columns = [.. set.Columns],
                })],
            };
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write never leaves a truncated preference file at the real path.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(document, Options));
            // Overwrite is required because the target exists after the first save.
            File.Move(temp, path, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The session keeps its in-memory columns.
            log.Write(LogLevel.Warning, "bulk_edit", "columns_file_not_written", Text("exception", error.GetType().Name));
        }
    }

    private sealed class Stored
    {
        public string? LastSet { get; set; }
        public double RowHeight { get; set; }
        public int FrozenColumns { get; set; }
        public double TitleWidth { get; set; }
        public List<StoredSet>? Sets { get; set; }
    }

    private sealed class StoredSet
    {
        public string Name { get; set; } = string.Empty;
        public List<string>? Columns { get; set; }
    }
}
