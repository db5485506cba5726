using TalroVia.Core.Auditing;

namespace TalroVia.Persistence.Startup;

/// <summary>
/// Records how a launch ended as an audit event, where the launch got far enough for one to be
/// written.
///
/// <para>
/// A launch that ended before the migrations ran has nowhere to record to and is left to the log.
/// </para>
/// </summary>
public static class LaunchAudit
{
    /// <summary>Returns whether an event was placed on the queue.</summary>
    public static bool TryWrite(
        IAuditWriter audit,
        LaunchResult result,
        Guid actorUid,
        Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(result);

        // A launch refused before migrations has no database to receive the event and returns
        // false without touching the queue.
        if (!CanRecord(result))
        {
            return false;
        }

        // The action splits only on Started, so a refused launch that passed migrations is still
        // recorded, as ApplicationLaunchRefused.
        audit.Enqueue(new AuditEvent
        {
            Action = result.Started ? AuditAction.ApplicationLaunched : AuditAction.ApplicationLaunchRefused,
            EntityType = AuditEntityType.None,
            // No entity uid: a launch is not an entity.
            EntityUid = null,
            ActorUid = actorUid,
            BeforeValue = AuditValue.Absent,
            AfterValue = AuditValue.FromText(Describe(result)),
            Reason = string.Empty,
            BranchUid = branchUid,
            RegisterUid = null,
            OnlineState = AuditOnlineState.Unknown,
        });
        return true;
    }

    /// <summary>
    /// Whether the launch got as far as applying migrations and went on from there.
    /// </summary>
    public static bool CanRecord(LaunchResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Only the first ApplyMigrations verdict counts; with no such verdict the launch is
        // treated as unrecordable.
        foreach (LaunchVerdict verdict in result.Verdicts)
        {
            // The migration verdict is the whole question.
            if (verdict.Phase == LaunchPhase.ApplyMigrations)
            {
                return verdict.Proceeded;
            }
        }

        return false;
    }

    private static string Describe(LaunchResult result)
    {
        // Capacity is a guess: two fixed parts plus up to one per verdict and a few optional ones;
        // the list grows if it is exceeded.
        List<string> parts = new(result.Verdicts.Count + 3)
        {
            FormattableString.Invariant($"outcome={(result.Started ? "started" : "refused")}"),
            // Whole microseconds, not the span's default seven-digit fraction.
            FormattableString.Invariant($"elapsed_us={(long)result.Elapsed.TotalMicroseconds}"),
        };
        if (result.PreviousShutdown is { } shutdown)
        {
            parts.Add(FormattableString.Invariant($"previous_shutdown={shutdown}"));
        }

        if (result.AppliedMigrations.Count > 0)
        {
            parts.Add(FormattableString.Invariant($"migrations_applied={result.AppliedMigrations.Count}"));
        }

        if (result.DiskSpace is { } disk)
        {
            parts.Add(FormattableString.Invariant($"disk={disk.Level}"));
        }

        if (result.RecoverySummary is { } summary)
        {
            parts.Add(FormattableString.Invariant($"recovered={summary.CompletedSales.Count} interrupted={summary.InterruptedSales.Count} incidents={summary.Incidents.Count}"));
            // The flag follows the counts so that a reader knows the incidents figure is lower
            // than the real number.
            if (summary.MoreOplogConflictsThanReported)
            {
                parts.Add("incidents_truncated=true");
            }
        }

        if (result.Refusal is { } refusal)
        {
            parts.Add(FormattableString.Invariant($"refused_at={refusal.Phase} reason={refusal.Refusal} offer={refusal.Offer} detail={refusal.Diagnostic}"));
        }

        // Parts are joined with "; ", so no part may itself contain that separator if the text is
        // to be split again.
        return string.Join("; ", parts);
    }
}
