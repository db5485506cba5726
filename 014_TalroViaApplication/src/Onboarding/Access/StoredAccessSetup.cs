using System;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The stored <c>access.setup.state</c> row — what survives a restart.
/// </summary>
public sealed record StoredAccessSetup(
    AccessSetupState State,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? CompletedAtUtc)
{
    /// <summary>
    /// Completion is defined only by the timestamp; the state itself is not consulted.
    /// </summary>
    public bool IsComplete => CompletedAtUtc is not null;
}
