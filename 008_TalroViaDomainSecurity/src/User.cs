namespace TalroVia.Domain.Security;

/// <summary>
/// One person who can sign in. An administrator is a row of this same type with
/// <see cref="IsAdministrator"/> set; there is no separate privileged type.
///
/// <para><b>The status transitions return a verdict instead of mutating.</b> Suspending,
/// archiving or demoting the last active administrator would leave the system with no one able to
/// administer it, so the <see cref="UserTransitionVerdict.LastActiveAdministrator"/> verdict exists
/// and the caller is expected to supply enough knowledge to raise it.</para>
/// </summary>
public sealed record User
{
    public required Guid Uid { get; init; }

    public required Username Username { get; init; }

    /// <summary>The branch the user reports to.</summary>
    public required Guid BranchUid { get; init; }

    public required bool IsAdministrator { get; init; }

    public bool PinAsDefault { get; init; } = false;

    public bool HasAppAccess { get; init; } = true;

    public string JobTitle { get; init; } = string.Empty;

    public bool IsSalesperson { get; init; } = false;

    /// <summary>
    /// Basis points: 250 means 2.5 percent. Null means no rate set, as distinct from zero.
    /// </summary>
    public int? CommissionRateBp { get; init; } = null;

    /// <summary>
    /// Flat amount scaled by ten thousand: 12500 stands for 1.25 in the currency unit.
    /// </summary>
    public long? CommissionFlatE4 { get; init; } = null;

    public required UserStatus Status { get; init; }

    public string FullName { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string EmployeeCode { get; init; } = string.Empty;

    public string Phone { get; init; } = string.Empty;

    public string Email { get; init; } = string.Empty;

    /// <summary>BCP-47, or the empty string when unset.</summary>
    public string LanguageTag { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;

    public int? StartsOn { get; init; } = null;

    public int? EndsOn { get; init; } = null;

    public DateTimeOffset? LastLoginAtEffectiveUtc { get; init; } = null;

    public DateTimeOffset? LastActivityAtEffectiveUtc { get; init; } = null;

    /// <summary>
    /// Checks run in order: archived is reported before suspended, and both before the
    /// last-administrator guard, so an already-suspended last administrator gets
    /// AlreadyInThatState. On any refusal the out value is this unchanged.
    /// </summary>
    public UserTransitionVerdict TrySuspend(bool isLastActiveAdministrator, out User suspended)
    {
        // Assigned first so every early return leaves the caller holding the original record.
        suspended = this;
        if (this.Status == UserStatus.Archived) return UserTransitionVerdict.AlreadyArchived;
        if (this.Status == UserStatus.Suspended) return UserTransitionVerdict.AlreadyInThatState;
        if (isLastActiveAdministrator) return UserTransitionVerdict.LastActiveAdministrator;

        suspended = this with { Status = UserStatus.Suspended };
        return UserTransitionVerdict.Accepted;
    }

    /// <summary>
    /// Takes no last-administrator flag because reinstating can only add an active user. An
    /// archived user cannot come back through this path.
    /// </summary>
    public UserTransitionVerdict TryReinstate(out User reinstated)
    {
        reinstated = this;
        if (this.Status == UserStatus.Archived) return UserTransitionVerdict.AlreadyArchived;
        if (this.Status == UserStatus.Active) return UserTransitionVerdict.AlreadyInThatState;

        reinstated = this with { Status = UserStatus.Active };
        return UserTransitionVerdict.Accepted;
    }

    /// <summary>
    /// A suspended user may be archived. Archive is terminal: no method here moves a user out of
    /// Archived.
    /// </summary>
    public UserTransitionVerdict TryArchive(bool isLastActiveAdministrator, out User archived)
    {
        archived = this;
        if (this.Status == UserStatus.Archived) return UserTransitionVerdict.AlreadyInThatState;
        if (isLastActiveAdministrator) return UserTransitionVerdict.LastActiveAdministrator;

        archived = this with { Status = UserStatus.Archived };
        return UserTransitionVerdict.Accepted;
    }

    /// <summary>
    /// Status is not checked, so a suspended or archived administrator can be demoted when the
    /// caller says it is not the last active one.
    /// </summary>
    public UserTransitionVerdict TryDemote(bool isLastActiveAdministrator, out User demoted)
    {
        demoted = this;
        if (!this.IsAdministrator) return UserTransitionVerdict.AlreadyInThatState;
        if (isLastActiveAdministrator) return UserTransitionVerdict.LastActiveAdministrator;

        demoted = this with { IsAdministrator = false };
        return UserTransitionVerdict.Accepted;
    }
}

public enum UserStatus
{
    Active = 1,
    Suspended = 2,
    Archived = 3,

    /// <summary>The other names callers use for the statuses above; each shares its status's value.</summary>
    Disabled = Suspended,
    Inactive = Archived,
    Departed = Archived,
    Terminated = Archived,
}

public enum UserTransitionVerdict
{
    Accepted = 1,
    AlreadyInThatState = 2,
    AlreadyArchived = 3,
    LastActiveAdministrator = 4,
}
