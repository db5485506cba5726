using TalroVia.Application.Training;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Training;

/// <summary>Training mode: an in-place copy-on-enter sandbox kept inside the same data folder, so turning it off is a file delete rather than a switch of identity or placement.</summary>
/// <remarks>
/// <para>The intent file sits in the live folder, not in the sandbox, because it decides which folder opens and so cannot itself live inside one being decided about.</para>
/// <para>Sandboxing a device is safe precisely because exporting one is refused: one device's <c>event_uid</c> counter must never run ahead of another's sharing a branch store.</para>
/// </remarks>
public static class TrainingMode
{
    /// <summary>The folder that shadows the live one. Stable forever, so a wrong folder has exactly one name to look for.</summary>
    public const string FolderName = "training";

    /// <summary>The file whose presence selects the folder at the next launch. The whole of the state machine: there is no setting for this.</summary>
    public const string IntentFileName = "training.active";

    /// <summary>The mark that makes a half-written invoice number recognisable as fiction.</summary>
    public const string SeriesPrefix = "TRN-";

    /// <summary>
    /// Every row whose prefix does not already start with TRN- gains it, so a series "INV-" becomes
    /// "TRN-INV-" and running this twice never yields "TRN-TRN-INV-".
    /// </summary>
    private const string ConvergeSql =
        "UPDATE numbering_series SET prefix = 'TRN-' || prefix WHERE substr(prefix, 1, 4) <> 'TRN-';";
    private const string SeriesPrefixLength = "4";
    /// <summary>
    /// Counts the same rows the update would touch, so the converge can return how many series
    /// still read as live numbers before it ran.
    /// </summary>
    private const string UnconvergedCountSql =
        "SELECT count(*) FROM numbering_series WHERE substr(prefix, 1, 4) <> 'TRN-';";

    /// <summary>The training data folder for one live data folder.</summary>
    public static string FolderFor(string liveFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(liveFolder);
        // For a live folder "D:\shop" this gives "D:\shop\training\data", one level below the
        // folder named by FolderName.
        return Path.Combine(liveFolder, FolderName, "data");
    }

    /// <summary>Whether the next launch opens the training datastore.</summary>
    public static bool IsRequested(string liveFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(liveFolder);
        // Presence alone decides; the file's contents are never read here.
        return File.Exists(Path.Combine(liveFolder, IntentFileName));
    }

    /// <summary>Whether a folder is a training data folder rather than a live one.</summary>
    /// <remarks>By location, not by inspecting the datastore: a sandbox <i>is</i> a datastore, and only where it stands says which one it is.</remarks>
    public static bool IsTrainingFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            // An empty or blank folder can never sit inside a training folder, so it answers false
            // rather than throwing.
            return false;
        }

        // The trailing separator is trimmed first, otherwise GetParent of "…\training\data\"
        // returns "data" itself rather than "training".
        DirectoryInfo? parent = Directory.GetParent(folder.TrimEnd(Path.DirectorySeparatorChar));
        return parent is not null && string.Equals(parent.Name, FolderName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The live data folder a training data folder sits inside.</summary>
    /// <exception cref="ArgumentException"><paramref name="trainingFolder"/> is not one.</exception>
    public static string LiveFolderOf(string trainingFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(trainingFolder);
        DirectoryInfo? parent = Directory.GetParent(trainingFolder.TrimEnd(Path.DirectorySeparatorChar));
        // The grandparent must exist too, since it is the live folder handed back; the name test
        // ignores case to match IsTrainingFolder.
        if (parent is null || !string.Equals(parent.Name, FolderName, StringComparison.OrdinalIgnoreCase)
            || parent.Parent is null)
        {
            throw new ArgumentException($"'{trainingFolder}' is not a training data folder.", nameof(trainingFolder));
        }

        return parent.Parent.FullName;
    }

    /// <summary>What the protected area holds inside a live data folder: whether the sandbox exists, whether it still opens, and when it was last written.</summary>
    public static TrainingCopyState CopyStateFor(string liveFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(liveFolder);
        // The training folder may exist while its datastore does not, which is reported as present
        // but unreadable rather than as absent.
        if (!Directory.Exists(Path.Combine(liveFolder, FolderName)))
        {
            return TrainingCopyState.None;
        }

        string path = Path.Combine(FolderFor(liveFolder), "talrovia.db");
        if (!File.Exists(path))
        {
            return new TrainingCopyState(Present: true, Readable: false, LastWrittenUtc: null);
        }

        // LastWriteTimeUtc has an unspecified offset as a DateTime, so it is pinned to zero
        // explicitly.
        DateTimeOffset lastWritten = new(new FileInfo(path).LastWriteTimeUtc, TimeSpan.Zero);
        return new TrainingCopyState(Present: true, Readable: IsReadable(path), LastWrittenUtc: lastWritten);
    }

    /// <summary>Turns training mode on by writing its one piece of state, copying the live datastore in the same motion.</summary>
    /// <remarks>Replaces the sandbox rather than resuming it. The two-argument call is unchanged from before resume existed, and means what it always meant.</remarks>
    /// <param name="liveFolder">The live data folder.</param>
    /// <param name="liveDatastorePath">The live datastore in it; copied, never touched.</param>
    /// <param name="monotonicTime">The boot-epoch clock the copy's freshness duty runs on.</param>
    /// <returns>Whether the intent file was written.</returns>
    public static bool Enter(string liveFolder, string liveDatastorePath, IMonotonicTime monotonicTime)
        => Enter(liveFolder, liveDatastorePath, monotonicTime, TrainingEntryMode.Refresh).Applied;

    /// <summary>
    /// Turns training mode on, either discarding the old sandbox or resuming it.
    /// </summary>
    /// <param name="liveFolder">The live data folder.</param>
    /// <param name="liveDatastorePath">The live datastore in it; copied, never touched.</param>
    /// <param name="monotonicTime">The boot-epoch clock the copy's freshness duty runs on.</param>
    /// <param name="mode">What to do with an existing sandbox.</param>
    /// <returns>Whether the mode was entered, and how to put that in writing.</returns>
    /// <remarks>
    /// Resume reattaches the saved copy without copying the live datastore over it:
    /// the copy is the whole point of the sandbox, and overwriting it silently would let
    /// a casual tap destroy a trial invitation's progress. Replacing stays available as an
    /// explicit choice, because a sandbox from weeks ago that has drifted from the live
    /// data is a nuisance to keep and the customer should be able to say so.
    /// </remarks>
    public static TrainingEntryResult Enter(
        string liveFolder, string liveDatastorePath, IMonotonicTime monotonicTime, TrainingEntryMode mode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(liveFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(liveDatastorePath);
        ArgumentNullException.ThrowIfNull(monotonicTime);
        // Any other value, including an undefined cast integer, is refused before anything is
        // created or deleted.
        if (mode is not (TrainingEntryMode.Refresh or TrainingEntryMode.Resume))
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        string trainingFolder = FolderFor(liveFolder);

        if (mode == TrainingEntryMode.Resume)
        {
            return Resume(liveFolder, trainingFolder);
        }

        string trainingPath = Path.Combine(trainingFolder, "talrovia.db");

        // The folder has to exist before the snapshot writes into it; Discard then clears any
        // previous copy so old pages are never mixed into the new one.
        Directory.CreateDirectory(trainingFolder);
        Discard(trainingPath);
        SnapshotResult copied = DatastoreSnapshot.Take(liveDatastorePath, trainingPath, monotonicTime);
        if (!copied.Taken)
        {
            // A failed snapshot returns before the intent file is written, so the next launch
            // still opens the live datastore.
            return new TrainingEntryResult(TrainingEntryOutcome.CopyFailed, copied.Failure);
        }

        // A copied sandbox's series are marked, so a printed TRN number and a live one can never be the indistinguishable pair the mark exists to prevent.
        // Converging on the path rather than inside the copy is deliberate: the copy is raw bytes, and Discard has already removed its sidecars.
        ConvergeSeriesPrefix(trainingPath);
        // The pepper is copied before the intent file exists, so a launch never opens a sandbox
        // that lacks one when the live folder has one.
        CopyPepper(liveFolder, trainingFolder);

        // Written last: only a fully copied, converged sandbox becomes the one the next launch
        // selects.
        File.WriteAllText(Path.Combine(liveFolder, IntentFileName), FolderName);
        return TrainingEntryResult.Entered;
    }

    /// <summary>Turns training mode off by retiring its intent file.</summary>
    /// <remarks>The folder is left in place: the customer may want what they did there later, and deleting it is a separate deliberate act rather than a side effect of leaving.</remarks>
    public static void Leave(string liveFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(liveFolder);
        string intent = Path.Combine(liveFolder, IntentFileName);
        // Leaving twice, or leaving when never entered, is a no-op.
        if (File.Exists(intent))
        {
            File.Delete(intent);
        }
    }

    /// <summary>Discards the sandbox for a fresh copy on the next entry.</summary>
    public static bool Clear(string liveFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(liveFolder);
        string folder = Path.Combine(liveFolder, FolderName);
        if (!Directory.Exists(folder))
        {
            // A missing folder already counts as cleared.
            return true;
        }

        try
        {
            Directory.Delete(folder, recursive: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed delete may leave a partial folder; the caller learns of it only through the
            // false return.
            Faults.Report(exception, "TrainingMode.Clear");
            return false;
        }
    }

    /// <summary>The bare reference implementation: open, converge, report a count. See the placement note below.</summary>
    public static int ConvergeSeriesPrefix(string datastorePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(datastorePath);
        using DatastoreConnection datastore = DatastoreConnection.Open(datastorePath, DatastoreRole.Writer);
        return Converge(datastore);
    }

    /// <summary>The converge, submitted to a writer's own queue -- the one a running shell passes.</summary>
    /// <param name="writer">The shell's <see cref="DatastoreWriter"/>.</param>
    /// <param name="cancellationToken">The launch's.</param>
    /// <returns>How many rows still read as live numbers.</returns>
    /// <remarks>
    /// <para>Registry placement: the shell calls <see cref="ConvergeSeriesPrefix(string)"/>, which opens its own connection, so a sandbox it
    /// entered were left as raw numbers pointing at live work. The count folded into an existing transaction cannot serve instead without a
    /// second writer on the file for the shell's whole lifetime, which its own close refuses: SQLite serialises transactions rather than
    /// waiting out a second writer, so the label and the count would let the same file answer two writers.</para>
    /// <para>Submitting fixes neither failing behind the occupier: it goes to the queue, which is what the queue is for.</para>
    /// </remarks>
    public static Task<int> ConvergeSeriesPrefixAsync(
        DatastoreWriter writer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(writer);
        return writer.Submit(datastore => Converge(datastore), cancellationToken);
    }

    private static int Converge(DatastoreConnection datastore)
    {
        // A null scalar is read as zero, so an empty result converges nothing.
        int unconverged = (int)SqliteCall.ScalarInteger(datastore.Handle, UnconvergedCountSql).GetValueOrDefault();

        // Skipping the update when nothing needs it avoids a write transaction on a datastore that
        // is already converged.
        if (unconverged > 0)
        {
            SqliteCall.Execute(datastore.Handle, ConvergeSql);
        }

        return unconverged;
    }

    /// <summary>Reattaches an existing sandbox, reconciling its pepper rather than ignoring it.</summary>
    /// <remarks>
    /// <para>The pepper is the one part of the sandbox that cannot simply be carried over:
    /// the shell maintains <c>device.pepper</c> at the live data-folder root, and an
    /// ignored resume would leave the live pepper pointing at nothing while the sandbox
    /// compares its counter against a fresh one. When the sandbox's copy is missing it
    /// is restored from the live pepper, which reproduces the same monotonic behaviour;
    /// when the two differ the resume is refused, because overwriting either one risks a
    /// counter that runs backwards.</para>
    /// <para>Reading the pepper adds a file dependency: training resume <b>requires
    /// maintained peppers</b>, which the shell ensures before a first use.</para>
    /// </remarks>
    private static TrainingEntryResult Resume(string liveFolder, string trainingFolder)
    {
        if (!CopyStateFor(liveFolder).CanResume)
        {
            // Resume never creates a sandbox; a missing or unreadable copy is refused instead of
            // falling back to a fresh one.
            return TrainingEntryResult.Refused(TrainingEntryOutcome.RefusedNothingToResume);
        }

        if (!ReconcilePepper(liveFolder, trainingFolder))
        {
            return TrainingEntryResult.Refused(TrainingEntryOutcome.RefusedPepperDiffers);
        }

        // As in a fresh entry, the intent file is written only after every check has passed.
        File.WriteAllText(Path.Combine(liveFolder, IntentFileName), FolderName);
        return TrainingEntryResult.Entered;
    }

    /// <summary>Brings the sandbox's pepper into agreement with the live data, returning false when they cannot be.</summary>
    private static bool ReconcilePepper(string liveFolder, string trainingFolder)
    {
        string livePepper = Path.Combine(liveFolder, "device.pepper");
        string trainingPepper = Path.Combine(trainingFolder, "device.pepper");

        // A missing sandbox pepper is taken from the live one; with neither present nothing is
        // copied and the resume still goes ahead.
        if (!File.Exists(trainingPepper))
        {
            // The live copy is maintained on every launch; this restores the equivalent original without rewinding it.
            CopyPepper(liveFolder, trainingFolder);
            return true;
        }

        // With only the sandbox pepper present there is nothing to compare against, so it is kept
        // as it is.
        if (!File.Exists(livePepper))
        {
            // A sandbox from before peppers were maintained: keeping its own is the honest answer.
            return true;
        }

        // Compare by content, never by name.
        return File.ReadAllBytes(trainingPepper).AsSpan().SequenceEqual(File.ReadAllBytes(livePepper));
    }

    /// <summary>Copies the maintained pepper in beside the copied datastore, so the sandbox numbers against the same counter the live install does.</summary>
    /// <remarks>The copy happens while training mode is <i>off</i> -- the shell's launch decision reads the intent file -- which is exactly why the same locking rule that covers the datastore covers this file.</remarks>
    private static void CopyPepper(string liveFolder, string trainingFolder)
    {
        string livePepper = Path.Combine(liveFolder, "device.pepper");
        if (File.Exists(livePepper))
        {
            Directory.CreateDirectory(trainingFolder);

            // An extra copy of the same secret, not the original: the two registries both advance the counter against whichever file they find, so the sandbox gets its own.
            File.Copy(livePepper, Path.Combine(trainingFolder, "device.pepper"), overwrite: true);
        }
    }

    /// <summary>Proves the snapshot still opens by opening it briefly and reading its schema.</summary>
    private static bool IsReadable(string datastorePath)
    {
        try
        {
            using DatastoreConnection datastore = DatastoreConnection.Open(datastorePath, DatastoreRole.BackgroundReader);
            // The count is discarded; the query only has to succeed to show the file opens as
            // SQLite.
            SqliteCall.ScalarInteger(datastore.Handle, "SELECT count(*) FROM sqlite_schema;");
            return true;
        }
        catch (Exception exception)
            when (exception is SqliteOperationException or DatastorePragmaException or IOException or UnauthorizedAccessException)
        {
            // Other exception types are not caught and propagate to the caller of CopyStateFor.
            Faults.Report(exception, "TrainingMode.IsReadable");
            return false;
        }
    }

    /// <summary>Removes the datastore and its sidecars, so a copy never converges against pages left over from the one it replaced.</summary>
    /// <remarks>Each path is checked for existence rather than caught on failure: an UnauthorizedAccessException also covers a path that is a directory, which would otherwise pass for a successful removal.</remarks>
    private static void Discard(string datastorePath)
    {
        // The -wal and -shm files are removed along with the main file, since a leftover WAL would
        // be replayed onto the new copy.
        foreach (string path in new[] { datastorePath, datastorePath + "-wal", datastorePath + "-shm" })
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
