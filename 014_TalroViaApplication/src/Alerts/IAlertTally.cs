using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// The shell's alert badge: how many alerts are open and whether any is critical.
/// </summary>
[EditionFeature(Feature.AlertEngine)]
public interface IAlertTally
{
    /// <summary>Whether this build has a real tally behind it.</summary>
    bool IsComposed { get; }

    /// <summary>Whether the holder of <paramref name="permissions"/> may see the tally.</summary>
    bool Permits(IPermissionSet permissions);

    /// <summary>Reads the tally for <paramref name="actor"/> on <paramref name="day"/>.</summary>
    Task<AlertTallyReading> ReadAsync(UserActor actor, DateOnly day, CancellationToken cancellationToken);
}
