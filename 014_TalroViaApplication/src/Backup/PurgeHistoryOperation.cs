using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Backup;

/// <summary>What the store reports after purging, with the counts of what it removed (requirements: Data purging).</summary>
[EditionFeature(Feature.Core)]
public readonly record struct HistoryPurgeStoreResult(
    bool Succeeded,
    string Detail,
    IReadOnlyDictionary<string, long> Counts);

/// <summary>Asks for history before a day to be purged, confirmed by a typed word and the password.</summary>
[EditionFeature(Feature.Core)]
public readonly record struct PurgeHistoryRequest(
    DateOnly KeepFrom,
    string TypedConfirmation,
    ReadOnlyMemory<char> Password);

/// <summary>Whether history purging ran, and why not (requirements: Data purging).</summary>
[EditionFeature(Feature.Core)]
public readonly record struct PurgeHistoryOutcome(
    HistoryPurgeVerdict Verdict,
    IReadOnlyDictionary<string, long> Counts,
    string Detail)
{
    /// <summary>Whether it ran.</summary>
    public bool Purged => Verdict == HistoryPurgeVerdict.Purged;
}

/// <summary>Asks what purging would remove (requirements: Data purging).</summary>
[EditionFeature(Feature.Core)]
public readonly record struct PreviewHistoryPurgeRequest(DateOnly KeepFrom);

/// <summary>What purging history would remove, and the warnings before it (requirements: Data purging).</summary>
/// <param name="HasRecentVerifiedBackup">Whether a backup started within the last day has been verified.</param>
/// <param name="OtherComputersRegistered">Any other computer using this company file.</param>
/// <param name="TillIsOpen">Whether a till session is still running.</param>
[EditionFeature(Feature.Core)]
public readonly record struct HistoryPurgePreview(
    IReadOnlyDictionary<string, long> Counts,
    bool HasRecentVerifiedBackup,
    bool OtherComputersRegistered,
    bool TillIsOpen);

/// <summary>
/// What history purging would remove, as a customer sees it (requirements: Data purging).
/// <para>No credential is taken and nothing is written: the customer reads these numbers before
/// deciding to type DELETE and confirm with their password.</para>
/// </summary>
[EditionFeature(Feature.Core)]
public sealed class PreviewHistoryPurgeOperation(
    IHistoryPurgeStore store,
    IBackupHistoryStore backups,
    IClock clock,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<PreviewHistoryPurgeRequest, HistoryPurgePreview>(
        audit,
        branchUid,
        registerUid)
{
    private readonly IHistoryPurgeStore store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly IBackupHistoryStore backups = backups ?? throw new ArgumentNullException(nameof(backups));
    private readonly IClock clock = clock ?? throw new ArgumentNullException(nameof(clock));

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.DataPurge;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Operation;

    /// <inheritdoc />
    protected override async Task<HistoryPurgePreview> ExecuteAsync(
        UserActor actor,
        PreviewHistoryPurgeRequest request,
        CancellationToken cancellationToken)
    {
        // The store counts with the same day number that the purge uses, so these numbers match
        // what a purge from the same day would remove at this moment.
        IReadOnlyDictionary<string, long> counts = await store
            .PreviewAsync(request.KeepFrom.DayNumber, cancellationToken)
            .ConfigureAwait(false);

        // The gates are reported as warnings, not refusals, so the preview still shows the counts
        // while a gate is unmet.
        return new HistoryPurgePreview(
            counts,
            HasRecentVerifiedBackup: PurgeHistoryOperation.HasRecentVerifiedBackup(backups, clock),
            OtherComputersRegistered: store.OtherComputersRegistered(),
            TillIsOpen: store.TillIsOpen());
    }
}

/// <summary>
/// Purges history before a day (requirements: Data purging). Runs only behind a recently
/// verified backup, with nothing else using the company file and the till closed.
/// </summary>
[EditionFeature(Feature.Core)]
public sealed class PurgeHistoryOperation(
    IHistoryPurgeStore store,
    IBackupHistoryStore backups,
    IApproverVerification verification,
    IClock clock,
    Func<DateOnly> today,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    ICostFoldRunner costFold)
    : GuardedOperation<PurgeHistoryRequest, PurgeHistoryOutcome>(
        audit,
        branchUid,
        registerUid)
{
    /// <summary>What the customer must type before anything is deleted.</summary>
    public const string ConfirmationWord = "DELETE";

    /// <summary>How recent a verified backup must be, in seconds of UTC time.</summary>
    public const long BackupMaximumAgeSeconds = 24 * 60 * 60;

    private readonly IHistoryPurgeStore store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly IBackupHistoryStore backups = backups ?? throw new ArgumentNullException(nameof(backups));
    private readonly IApproverVerification verification = verification ?? throw new ArgumentNullException(nameof(verification));
    private readonly IClock clock = clock ?? throw new ArgumentNullException(nameof(clock));
    private readonly Func<DateOnly> today = today ?? throw new ArgumentNullException(nameof(today));
    private readonly ICostFoldRunner costFold = costFold ?? throw new ArgumentNullException(nameof(costFold));

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.DataPurge;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Operation;

    /// <summary>Whether a backup within <see cref="BackupMaximumAgeSeconds"/> of now has been verified.</summary>
    /// <remarks>Shared by <see cref="PreviewHistoryPurgeOperation"/> and the execute path, which must read the same gate word for word.</remarks>
    internal static bool HasRecentVerifiedBackup(IBackupHistoryStore backups, IClock clock)
    {
        BackupRecord? backup = backups.LastVerified();

        // Both sides are Unix seconds, so a backup started 86,400 seconds ago still passes and one
        // started 86,401 seconds ago fails. A start time later than now gives a negative age and
        // passes.
        return backup is not null
            && clock.Effective.ToUnixTimeSeconds() - backup.StartedAtUtc <= BackupMaximumAgeSeconds;
    }

    /// <inheritdoc />
    protected override async Task<PurgeHistoryOutcome> ExecuteAsync(
        UserActor actor,
        PurgeHistoryRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Every early return names which rule stood in the way, so the customer can tell the
        // refusals apart.
        IReadOnlyDictionary<string, long> nothing = new Dictionary<string, long>();

        // The comparison ignores case, so "delete" and "Delete" are accepted. A null confirmation
        // never equals the word and is refused.
        if (!string.Equals(request.TypedConfirmation, ConfirmationWord, StringComparison.OrdinalIgnoreCase))
        {
            return new PurgeHistoryOutcome(HistoryPurgeVerdict.RefusedNotConfirmed, nothing, string.Empty);
        }

        // Keeping from today itself is allowed, and only a later day is refused. Because today
        // comes from the injected function rather than the clock, the day can differ from the UTC
        // instant that the backup gate reads.
        if (request.KeepFrom > today())
        {
            return new PurgeHistoryOutcome(HistoryPurgeVerdict.RefusedDayNotInPast, nothing, string.Empty);
        }

        Guid? approver = await verification
            .IdentifyAsync(
                new ApprovalCredential(ApprovalMethod.Password, string.Empty, request.Password, actor.UserUid),
                cancellationToken)
            .ConfigureAwait(false);

        // IdentifyAsync returns which user the password belongs to, so a null result and a
        // password that matches some other user are both refused here; purging needs the acting
        // user's own password, not any approver's.
        if (approver != actor.UserUid)
        {
            return new PurgeHistoryOutcome(HistoryPurgeVerdict.RefusedWrongPassword, nothing, string.Empty);
        }

        // This check reads the same shared gate as the preview, so a customer who saw a recent
        // backup there is judged by the same rule here, unless time has passed in between.
        if (!HasRecentVerifiedBackup(backups, clock))
        {
            return new PurgeHistoryOutcome(HistoryPurgeVerdict.RefusedNoRecentBackup, nothing, string.Empty);
        }

        // The three gates are read again here instead of being taken from the preview, because
        // other computers or the till can change between the preview and the confirmation.
        if (store.OtherComputersRegistered())
        {
            return new PurgeHistoryOutcome(HistoryPurgeVerdict.RefusedOtherComputers, nothing, string.Empty);
        }

        if (store.TillIsOpen())
        {
            return new PurgeHistoryOutcome(HistoryPurgeVerdict.RefusedTillOpen, nothing, string.Empty);
        }

        // The cost not yet posted is posted first, every pending day of it: the purge removes the
        // stock movements that cost is folded from, so it could never be posted afterwards.
        await costFold.FoldPendingAsync(int.MaxValue, cancellationToken).ConfigureAwait(false);

        // The store does no checks of its own, so every refusal above has to return before this
        // call. Moving a gate after it would let the purge run past that rule.
        HistoryPurgeStoreResult result = await store
            .PurgeAsync(request.KeepFrom.DayNumber, actor.UserUid, cancellationToken)
            .ConfigureAwait(false);

        // A failed purge returns the store's detail with empty counts and writes no audit entry,
        // so only completed purges are audited.
        if (!result.Succeeded)
        {
            return new PurgeHistoryOutcome(HistoryPurgeVerdict.Failed, nothing, result.Detail);
        }

        // The cut-off is written in invariant yyyy-MM-dd, and the counts are sorted by ordinal
        // key, so the same purge always gives the same audit text. For example, a=3 and b=10 give
        // "a=3; b=10".
        await AuditAsync(
            actor,
            AuditAction.DataPurged,
            AuditEntityType.Operation,
            null,
            AuditValue.FromText("history before " + request.KeepFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            AuditValue.FromText(string.Join(
                "; ",
                result.Counts.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                    .Select(pair => pair.Key + "=" + pair.Value.ToString(CultureInfo.InvariantCulture)))),
            cancellationToken).ConfigureAwait(false);

        return new PurgeHistoryOutcome(HistoryPurgeVerdict.Purged, result.Counts, string.Empty);
    }
}
