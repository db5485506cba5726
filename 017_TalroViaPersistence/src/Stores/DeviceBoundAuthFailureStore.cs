using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Keyring;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Lockouts that survive deleting the datastore, decorating the rows the datastore still holds.
///
/// Reads take the device's word alone. When the device holds no record, or its keyring refuses to
/// answer, the account reads as not locked and the absence is audited once per account, carrying the
/// failure count the datastore still holds.
///
/// Writes go both places, because the shadow is also what device approval and the flat list count
/// consult. A device that cannot write its lockout file is audited the same way and still writes the
/// datastore's copy.
/// </summary>
public sealed class DeviceBoundAuthFailureStore(
    KeyringDeviceLockoutStore device, IAuthFailureStore shadow, IAuditWriter audit, Guid branchUid,
    Func<Guid?> registerUid) : IAuthFailureStore
{
    private readonly KeyringDeviceLockoutStore device = device ?? throw new ArgumentNullException(nameof(device));
    private readonly IAuthFailureStore shadow = shadow ?? throw new ArgumentNullException(nameof(shadow));
    private readonly IAuditWriter audit = audit ?? throw new ArgumentNullException(nameof(audit));
    private readonly Func<Guid?> registerUid = registerUid ?? throw new ArgumentNullException(nameof(registerUid));
    private readonly HashSet<Guid> reported = [];
    private readonly Lock gate = new();

    /// <summary>
    /// A present device record is the only source of a locked state; the datastore's rows are never
    /// consulted for the answer.
    /// </summary>
    public LockoutState Read(Guid userUid)
    {
        DeviceLockoutRead read = device.Read(userUid);

        if (read.Status == DeviceLockoutRecordStatus.Present)
        {
            return read.State!;
        }

        // Absent is a removed or migrating store; Rejected is the non-interactive reason that costs no
        // Presence. Reported once per account: Read is on every attempt screen, and the count it reports
        // is the datastore's own.
        ReportOnce(userUid, read.Status);

        return LockoutState.None;
    }

    /// <summary>
    /// The device write is attempted first; its failure is audited but never stops the datastore
    /// copy.
    /// </summary>
    public void Write(Guid userUid, LockoutState state)
    {
        if (!device.Write(userUid, state))
        {
            ReportOnce(userUid, DeviceLockoutRecordStatus.Absent);
        }

        // A disposed or invalid datastore is swallowed here, so a lockout write never throws after
        // the device write.
        try
        {
            shadow.Write(userUid, state);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Audits at most once per account for the life of this instance, across both Read and Write
    /// failures.
    /// </summary>
    private void ReportOnce(Guid userUid, DeviceLockoutRecordStatus status)
    {
        // Only the set membership is taken under the lock; the datastore read and audit enqueue
        // run outside it.
        lock (gate)
        {
            if (!reported.Add(userUid))
                return;
        }

        // The audited count is the datastore's; if it cannot be read the report still goes out
        // with 0.
        int failures;

        try
        {
            failures = shadow.Read(userUid).ConsecutiveFailures;
        }
        catch (ObjectDisposedException)
        {
            failures = 0;
        }
        catch (InvalidOperationException)
        {
            failures = 0;
        }

        AuditEvent report = new()
        {
            Action = status == DeviceLockoutRecordStatus.Rejected
                ? AuditAction.DeviceLockoutRecordRejected
                : AuditAction.DeviceLockoutRecordMissing,
            EntityType = AuditEntityType.User,
            EntityUid = userUid,
            ActorUid = Guid.Empty,
            AfterValue = AuditValue.FromNumber(failures),
            BranchUid = branchUid,
            RegisterUid = registerUid(),
            OnlineState = AuditOnlineState.Unknown,
        };

        // A disposed audit writer drops the report, and the account is already marked reported, so
        // it is not retried.
        try
        {
            audit.Enqueue(report);
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
