using System.Security.Cryptography;
using System.Text;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>
/// The session meter's rules: how far the clock has moved since the last write, whether this
/// is a new OS session, and how a start is counted.
/// </summary>
[EditionFeature(Feature.Licensing)]
public static class LicenceSessionMeter
{
    /// <summary>
    /// The stored OS-session key: the first 16 bytes of the SHA-256 of the key's UTF-8 text,
    /// or null when there is no key.
    /// </summary>
    public static Guid? Hash(string? key) => string.IsNullOrEmpty(key)
        ? null
        : new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 16), bigEndian: true);

    /// <summary>
    /// The record's instant at write advanced by the milliseconds the meter has run since,
    /// or null when there is no record or the tick is behind the one written (a reboot).
    /// </summary>
    public static DateTimeOffset? Credit(LicenceMemoryRecord? record, long tickNow)
    {
        // With a tick of 5,000 written and 65,000 now, the credit is SeenAtWrite plus 60 seconds.
        return record is not null && tickNow >= record.TickAtWrite
            ? record.SeenAtWrite + TimeSpan.FromMilliseconds(tickNow - record.TickAtWrite)
            : null;
    }

    /// <summary>
    /// A tick behind the one written (a reboot), or a session key other than the one the
    /// record holds. False when there is no record.
    /// </summary>
    public static bool IsNewOsSession(LicenceMemoryRecord? record, long tickNow, Guid? logonKeyHash)
    {
        if (record is null) return false;
        if (tickNow < record.TickAtWrite) return true;
        // If either session key is missing, only a tick that has gone backwards counts as a new
        // session.
        return record.LogonKeyHash is { } kept && logonKeyHash is { } now && kept != now;
    }

    /// <summary>
    /// Notes a start: the total always grows; in a new OS session at or after the trial's end,
    /// the starts counted for that end grow by one (starting over when the end has changed).
    /// The meter reading and session key are taken as the record's new write.
    /// </summary>
    public static LicenceMemoryRecord NoteStart(
        LicenceMemoryRecord record, DateTimeOffset? trialEnd,
        DateTimeOffset entitlementNow, long tickNow, Guid? logonKeyHash)
    {
        ArgumentNullException.ThrowIfNull(record);
        var afterEnd = record.StartsAfterEnd;
        var countedFor = record.StartsCountedForEnd;
        // A start in the same session is never counted after the end, so one session adds at most
        // one count.
        if (IsNewOsSession(record, tickNow, logonKeyHash) && trialEnd is { } end && entitlementNow >= end)
        {
            // If the record counted starts for an earlier end, an extended trial starts again from
            // 1.
            afterEnd = (record.StartsCountedForEnd == end ? record.StartsAfterEnd : 0) + 1;
            countedFor = end;
        }
        var written = record with
        {
            StartsTotal = record.StartsTotal + 1,
            StartsAfterEnd = afterEnd,
            StartsCountedForEnd = countedFor,
            LatestSeen = entitlementNow > record.LatestSeen ? entitlementNow : record.LatestSeen,
            SeenAtWrite = entitlementNow,
            TickAtWrite = tickNow,
            LogonKeyHash = logonKeyHash ?? record.LogonKeyHash,
        };
        return written;
    }
}
