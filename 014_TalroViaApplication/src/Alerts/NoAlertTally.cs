using TalroVia.Application.Security;

namespace TalroVia.Application.Alerts;

/// <summary>
/// The alert tally for a build that owns none. It is never composed, permits no one and always reads
/// an empty tally.
/// </summary>
public sealed class NoAlertTally : IAlertTally
{
    /// <summary>
    /// The private constructor leaves Instance as the only value, so every build without a tally
    /// shares this one object.
    /// </summary>
    private NoAlertTally() { }

    public static NoAlertTally Instance { get; } = new();

    public bool IsComposed => false;

    public bool Permits(IPermissionSet permissions) => false;

    /// <summary>
    /// The default reading is returned without looking at the actor or the day, and since the tally
    /// permits no one, callers should not reach this.
    /// </summary>
    public Task<AlertTallyReading> ReadAsync(UserActor actor, DateOnly day, CancellationToken cancellationToken)
        => Task.FromResult(default(AlertTallyReading));
}
