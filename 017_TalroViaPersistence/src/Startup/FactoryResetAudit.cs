using System.Globalization;
using System.Text;
using TalroVia.Core.Auditing;
using TalroVia.Persistence.Backup.FactoryReset;

namespace TalroVia.Persistence.Startup;

/// <summary>
/// Records a completed factory reset after the fresh datastore exists.
/// </summary>
/// <remarks>
/// <para>The row name is devised rather than existing data: no foundation table holds one.
/// For the same reason the origin note is consumed only once the row is in hand -- deleting it first would leave a completed reset with nothing saying who asked, and recording from memory would let one failed write lose that for good.</para>
/// <para>A failed write keeps the note, so the next launch retries it; the shell reports anything that leaves the file behind.</para>
/// </remarks>
public static class FactoryResetAudit
{
    /// <returns>How many events were written: one once the reset was recorded and the note retired.</returns>
    public static async Task<int> TryWriteAsync(
        IAuditWriter audit, LaunchResult result, Guid actorUid, Guid branchUid,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(result);

        // Without an origin note, a data location, or permission to record, nothing is written and
        // the note stays for a later launch.
        if (result.FactoryResetOrigin is not { } origin || result.Location is not { } location
            || !LaunchAudit.CanRecord(result))
        {
            return 0;
        }

        // The note's actor only when it carried one.
        Guid actor = origin.ActorUid == Guid.Empty ? actorUid : origin.ActorUid;

        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.FactoryResetPerformed,
            EntityType = AuditEntityType.None,
            EntityUid = null,
            ActorUid = actor,
            BeforeValue = AuditValue.FromText("cleared=shop_data,licence_token,lan_material kept=device_identity"),
            AfterValue = AuditValue.FromText(
                $"actor_uid={origin.ActorUid:D} actor_name={Quote(origin.ActorName)} " +
                $"requested_utc={origin.RequestedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)} " +
                $"deleted_backups={(origin.DeletedBackups ? "yes" : "no")}"),
            Reason = "factory_reset",
            BranchUid = branchUid,
            RegisterUid = null,
            OnlineState = AuditOnlineState.Unknown,
        }, cancellationToken).ConfigureAwait(false);

        // The note is deleted only after the write returns; if WriteAsync throws, this line is
        // never reached and the note remains for a retry.
        FactoryResetOriginNote.Delete(location.Folder);
        return 1;
    }

    /// <summary>As <see cref="Config.AuditLog.QuoteFile"/>, which is internal to the configuration store.</summary>
    private static string Quote(string name)
    {
        // Capacity covers the name plus its two quotes; escapes only grow it beyond that.
        StringBuilder escaped = new(name.Length + 2);
        escaped.Append('"');
        foreach (char character in name)
        {
            switch (character)
            {
                // Quote and backslash are escaped first, so a name like a"b reads as "a\"b" and
                // still parses as a single token.
                case '"': escaped.Append("\\\""); continue;
                case '\\': escaped.Append("\\\\"); continue;
                case '\n': escaped.Append("\\n"); continue;
                case '\r': escaped.Append("\\r"); continue;
                case '\t': escaped.Append("\\t"); continue;
            }

            if (char.IsControl(character))
            {
                escaped.Append(CultureInfo.InvariantCulture, $"\\u{(int)character:x4}");
            }
            else
            {
                escaped.Append(character);
            }
        }

        escaped.Append('"');
        return escaped.ToString();
    }
}
