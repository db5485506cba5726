using System.Diagnostics.CodeAnalysis;

namespace TalroVia.Core.Time;

/// <summary>
/// The business clock: the one IANA time zone a shop's dates and times are read in, whatever zone
/// the machine itself is set to. Instants are kept in UTC everywhere else; this turns them into
/// the shop's wall clock for display and day boundaries, and a wall-clock reading back into the
/// instant it stands for.
/// </summary>
public sealed class BusinessTimeZone
{
    private readonly TimeZoneInfo zone;

    private BusinessTimeZone(string id, TimeZoneInfo zone)
    {
        Id = id;
        this.zone = zone;
    }

    /// <summary>The IANA identifier the zone was resolved from, as stored: <c>Asia/Karachi</c>.</summary>
    public string Id { get; }

    /// <summary>
    /// The zone for an IANA identifier. Throws when the runtime does not know it by that IANA
    /// identifier; a stored value that may be stale goes through <see cref="TryResolve"/> instead.
    /// </summary>
    public static BusinessTimeZone Resolve(string ianaId)
    {
        ArgumentNullException.ThrowIfNull(ianaId);
        return TryResolve(ianaId, out var resolved)
            ? resolved
            : throw new TimeZoneNotFoundException($"No IANA time zone '{ianaId}' is known to this runtime.");
    }

    /// <summary>
    /// Resolves an IANA identifier; <c>false</c> for null, blank, unknown, or an identifier the
    /// runtime knows only by a Windows name, so a setting holds only zones every host can read.
    /// </summary>
    public static bool TryResolve(string? ianaId, [NotNullWhen(true)] out BusinessTimeZone? zone)
    {
        zone = null;
        if (string.IsNullOrWhiteSpace(ianaId))
        {
            return false;
        }

        // A Windows name such as "Pakistan Standard Time" may resolve on some hosts and not on
        // others, so only a zone the runtime knows by its IANA name is accepted.
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(ianaId, out var found) || !found.HasIanaId)
        {
            return false;
        }

        zone = new BusinessTimeZone(ianaId, found);
        return true;
    }

    /// <summary>The instant as the business wall clock reads it, carrying the zone's offset at that instant.</summary>
    public DateTimeOffset ToBusinessLocal(DateTimeOffset instant) => TimeZoneInfo.ConvertTime(instant, zone);

    /// <summary>
    /// The instant a business wall-clock reading stands for. The reading's <see cref="DateTime.Kind"/>
    /// is ignored: it is always read as the business clock. A reading the clock skipped when it moved
    /// forward resolves to the instant after the jump (it is read at the offset from before the jump);
    /// a reading the clock passed twice when it moved back resolves to the earlier of the two.
    /// </summary>
    public BusinessInstant ToInstant(DateTime businessLocal)
    {
        var local = DateTime.SpecifyKind(businessLocal, DateTimeKind.Unspecified);
        TimeSpan offset;
        if (zone.IsAmbiguousTime(local))
        {
            // The larger offset gives the earlier instant, the first time the clock read this.
            offset = zone.GetAmbiguousTimeOffsets(local).Max();
        }
        else if (zone.IsInvalidTime(local))
        {
            // Transitions are months apart, so a day earlier the offset from before the jump
            // still held.
            offset = zone.GetUtcOffset(local.AddDays(-1));
        }
        else
        {
            offset = zone.GetUtcOffset(local);
        }

        return new BusinessInstant(new DateTimeOffset(local.Ticks - offset.Ticks, TimeSpan.Zero));
    }

    /// <summary>
    /// The calendar day the host's clock reads now in the business zone. For bounding what a person
    /// may pick; a document's day comes from the effective clock, never from this.
    /// </summary>
    public DateOnly Today() => DateOnly.FromDateTime(ToBusinessLocal(DateTimeOffset.UtcNow).DateTime);
}
