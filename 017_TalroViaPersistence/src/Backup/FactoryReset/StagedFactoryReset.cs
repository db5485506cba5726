using TalroVia.Persistence.Location;

namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// Carries out a factory reset the shop wrote down (<see cref="FactoryResetMarker"/>) at the next
/// launch, before anything opens the datastore: the erase runs step by step in
/// <see cref="FactoryResetInventory.Plan"/> order, the origin is left for the fresh store's audit,
/// and the marker goes last, so an interruption anywhere is finished at the launch after.
/// </summary>
public static class StagedFactoryReset
{
    /// <summary>
    /// How long a request that has not begun stays good. A request that began (its datastore is
    /// already gone) is always finished, however old.
    /// </summary>
    public static TimeSpan RequestLifetime { get; } = TimeSpan.FromHours(24);

    /// <summary>
    /// Finishes a pending factory reset, if there is one. Only a reset that began and could not be
    /// completed refuses the launch (<see cref="FactoryResetOutcomeKind.Incomplete"/>).
    /// </summary>
    /// <param name="location">The data location about to be opened.</param>
    /// <param name="perUserFolder">This person's settings folder, whose files the reset also clears.</param>
    /// <param name="nowUtc">The wall time, to tell a stale request.</param>
    /// <param name="retry">The waits between attempts when an entry cannot yet be removed.</param>
    /// <param name="starting">Told once the erase is about to begin, with the request it carries out.</param>
    public static FactoryResetOutcome TakeIfPending(
        DataLocation location,
        string? perUserFolder,
        DateTimeOffset nowUtc,
        FactoryResetRetry? retry,
        Action<FactoryResetRequest>? starting)
    {
        ArgumentNullException.ThrowIfNull(location);
        var keyring = location.KeyringFolder;
        var reading = FactoryResetMarker.Read(keyring);
        switch (reading.State)
        {
            case FactoryResetMarkerState.Absent:
                return FactoryResetOutcome.Of(FactoryResetOutcomeKind.NotPending);
            case FactoryResetMarkerState.UnknownVersion:
                // Left in place: a build that knows the version may still carry it out.
                return FactoryResetOutcome.Of(FactoryResetOutcomeKind.UnknownVersion,
                    FormattableString.Invariant($"The factory reset request has version {reading.Version}, which this version does not know."));
            case FactoryResetMarkerState.Malformed:
                return FactoryResetOutcome.Of(FactoryResetOutcomeKind.MarkerUnreadable,
                    "The factory reset request cannot be read, so nothing was erased.");
        }

        var request = reading.Request!;
        var began = !File.Exists(location.DatastorePath);
        if (!began && nowUtc - request.CreatedAtUtc > RequestLifetime)
        {
            // A request nobody acted on in time is dropped with its device carry; the shop opens
            // as it was.
            TryRemove(() => FactoryResetMarker.Delete(keyring));
            TryRemove(() => DeviceCarry.Delete(keyring));
            return FactoryResetOutcome.Of(FactoryResetOutcomeKind.Expired,
                "The factory reset request was older than a day and was not carried out.", request);
        }

        starting?.Invoke(request);
        var waits = (retry ?? FactoryResetRetry.Default).Delays;
        string failure = string.Empty;
        for (var attempt = 0; attempt <= waits.Count; attempt++)
        {
            if (attempt > 0)
            {
                (retry ?? FactoryResetRetry.Default).Wait(waits[attempt - 1]);
            }

            if (TryErase(location, perUserFolder, request.DeleteBackups, out failure))
            {
                var origin = new FactoryResetOrigin(request.ActorUid, request.ActorName, request.CreatedAtUtc, request.DeleteBackups);
                try
                {
                    // The origin is written before the marker goes, so a stop between the two
                    // repeats an erase that finds nothing rather than losing who asked.
                    FactoryResetOriginNote.Write(location.Folder, origin);
                    FactoryResetMarker.Delete(keyring);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    failure = $"{exception.GetType().Name}: {exception.Message}";
                    continue;
                }

                return new FactoryResetOutcome(FactoryResetOutcomeKind.Done, string.Empty, request, origin);
            }
        }

        return FactoryResetOutcome.Of(FactoryResetOutcomeKind.Incomplete, failure, request);
    }

    /// <summary>
    /// One pass over the plan. Every entry is tried even after one fails, so a retry has less left
    /// to do; the first failure is reported.
    /// </summary>
    private static bool TryErase(DataLocation location, string? perUserFolder, bool deleteBackups, out string failure)
    {
        failure = string.Empty;
        foreach (var step in FactoryResetInventory.Plan(location, perUserFolder ?? string.Empty, deleteBackups))
        {
            foreach (var target in step.Targets)
            {
                List<string> entries;
                try
                {
                    entries = [.. FactoryResetPreflight.Entries(target)];
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    if (failure.Length == 0) failure = $"{step.Name}: {target.Folder}: {exception.Message}";
                    continue;
                }

                foreach (var entry in entries)
                {
                    try
                    {
                        ResetFileSystem.DeleteEntry(entry);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        if (failure.Length == 0) failure = $"{step.Name}: {entry}: {exception.Message}";
                    }
                }
            }
        }

        return failure.Length == 0;
    }

    private static void TryRemove(Action remove)
    {
        try
        {
            remove();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A marker that stays is met again at the next launch.
        }
    }
}
