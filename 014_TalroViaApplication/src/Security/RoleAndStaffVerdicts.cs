using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>The kind of change a role edit makes</summary>
[EditionFeature(Feature.Permissions)]
public enum RoleChangeKind
{
    /// <summary>
    /// Numbered by hand from 1, so default(RoleChangeKind) is 0 and names no member.
    /// </summary>
    TurnedOn = 1,

    TurnedOff = 2,

    LimitChanged = 3,

    /// <summary>
    /// Keep the existing numbers when adding a kind and give a new one the next unused number.
    /// </summary>
    Other = 4
}

/// <summary>Why an edit did or did not go through</summary>
public enum RoleEditVerdict
{
    /// <summary>
    /// Starts at 1, so a zero value means no verdict was set, not that the edit was applied.
    /// </summary>
    Applied = 1,
    UnknownRole = 2,
    NameTaken = 3,
    RoleInUse = 4,

    /// <summary>A member is trying to widen a role that grants them their own rights</summary>
    SelfElevation = 5,

    /// <summary>
    /// Sits apart from SelfElevation: one guards the member's own rights, this one guards what an
    /// administrator role must keep.
    /// </summary>
    AdministratorCoreRemoved = 6,
    UndeclaredPermission = 7,
    /// <summary>
    /// Separate from Applied, so a caller can tell an edit that wrote nothing from one that wrote.
    /// </summary>
    NoChange = 8
}

/// <summary>What happened to a role, as its history records it</summary>
[EditionFeature(Feature.Permissions)]
public enum RoleHistoryEventKind
{
    /// <summary>
    /// Numbered from 1, so default(RoleHistoryEventKind) is 0 and names no event.
    /// </summary>
    Created = 1,
    Changed = 2,
    Archived = 3,
    Assigned = 4,
    Unassigned = 5,

    /// <summary>A change to the role's permissions that the guard refused.</summary>
    PermissionDenied = 6
}

/// <summary>Why a staff member cannot be archived yet</summary>
[EditionFeature(Feature.Permissions)]
public enum StaffArchiveRefusal
{
    /// <summary>
    /// Each refusal has its own Still... verdict in StaffMemberVerdict, so the two enums have to
    /// grow together.
    /// </summary>
    OwedPay = 1,
    EarnedNotPaid = 2,
    HoldsAdvanceOrLoan = 3
}

/// <summary>Why a staff write did or did not go through</summary>
[EditionFeature(Feature.Permissions)]
public enum StaffMemberVerdict
{
    /// <summary>
    /// Starts at 1, so a zero value is never mistaken for Accepted.
    /// </summary>
    Accepted = 1,
    NoChange = 2,
    NameRequired = 3,
    UnknownPerson = 4,
    Archived = 5,
    /// <summary>The last active administrator cannot be archived or cut down to staff</summary>
    LastActiveAdministrator = 6,
    /// <summary>A member cannot put themselves off or change their own role</summary>
    OwnRecord = 7,
    /// <summary>A non-administrator asking for or using an administrator role</summary>
    NotAdministrator = 8,
    UnknownRole = 9,
    /// <summary>A manager revoking a member permission they do not hold</summary>
    PermissionDenied = 10,
    /// <summary>
    /// Sits apart from PermissionDenied, which is about one permission a manager lacks, not about
    /// who may act at all.
    /// </summary>
    NotCoordinator = 11,
    /// <summary>
    /// Numbers are assigned by hand. Add a new verdict after the highest one instead of renumbering
    /// these.
    /// </summary>
    LicenceLocked = 12,
    /// <summary>The person is still owed pay, so cannot be archived until it is settled</summary>
    StillOwedPay = 13,
    /// <summary>The person has earned money that has not been paid, so cannot be archived until it is</summary>
    StillEarnedNotPaid = 14,
    /// <summary>The person still holds an advance or a loan, so cannot be archived until it is recovered</summary>
    StillHoldsAdvanceOrLoan = 15,
    /// <summary>The person has no access to the app, so holds no role to change</summary>
    NotInTheApp = 16
}

/// <summary>Why a user-administration write did or did not go through</summary>
public enum UserAdministrationVerdict
{
    /// <summary>
    /// Numbered by hand with a gap: 10 is never used and NotCoordinator is 11. Do not reuse 10
    /// without checking anything that stored these values.
    /// </summary>
    Accepted = 1,
    /// <summary>The signed-in user is not a coordinator</summary>
    PermissionDenied = 2,
    /// <summary>
    /// Sits apart from UsernameTaken, so the screen can tell a bad name from a duplicate one.
    /// </summary>
    UsernameInvalid = 3,
    UsernameTaken = 4,
    /// <summary>The login surface refused the credential (length, reuse, complexity)</summary>
    CredentialRejected = 5,
    /// <summary>The change would leave the store with nobody able to manage it</summary>
    LastActiveAdministrator = 6,
    UnknownUser = 7,
    /// <summary>The lifecycle refused the transition (activating, archiving or restoring from the wrong one)</summary>
    TransitionNotAvailable = 8,
    /// <summary>A member attempting to elevate themselves</summary>
    SelfElevation = 9,
    /// <summary>
    /// Left at 11 after the gap at 10. Keep it there, since the number is what a stored or sent
    /// verdict carries.
    /// </summary>
    NotCoordinator = 11,

    /// <summary>Asked for a device salt a pairing authorisation did not grant</summary>
    PinSaltNotGranted = 12,

    /// <summary>A PIN is required</summary>
    PinRequired = 13,

    /// <summary>
    /// Kept apart from PinRequired, so the caller can say which credential was empty.
    /// </summary>
    PasswordRequired = 14
}

/// <summary>What happened to one person's unlock request</summary>
public enum UnlockVerdict
{
    /// <summary>The screen is unlocked</summary>
    Unlocked = 1,

    /// <summary>The credential was right, but it is for another person's account</summary>
    DifferentUser = 2,

    /// <summary>There was nothing to unlock (it had already gone, or the lock key is empty)</summary>
    NotLocked = 4
}

/// <summary>An append to a staff person's activity, for the audit to convert</summary>
[EditionFeature(Feature.Permissions)]
public enum StaffEventKind
{
    /// <summary>
    /// Numbered from 1 by hand. The audit converts by kind, so keep the existing numbers when
    /// adding one.
    /// </summary>
    SignedIn = 1,
    WrongPin = 2,
    LockedOut = 3,
    /// <summary>
    /// Sits apart from SignedIn and LockedOut. A screen lock is the person's own choice, not a
    /// failed PIN.
    /// </summary>
    ScreenLocked = 4,

    /// <summary>Their role was changed</summary>
    RoleChanged = 5,

    /// <summary>Their password or PIN was reset</summary>
    CredentialChanged = 6,

    /// <summary>Something of what they may see or do on this device changed</summary>
    AccessChanged = 7,

    /// <summary>A sale was refunded, exchanged at a loss, or had a line reduced against them</summary>
    SaleVoided = 8,

    /// <summary>Someone else approved something for them</summary>
    ApprovalReceived = 9,

    /// <summary>They approved something for someone else</summary>
    ApprovalGiven = 10,

    /// <summary>They were added</summary>
    Added = 11,

    /// <summary>Their name or login was changed</summary>
    DetailsChanged = 12,

    /// <summary>Their account was archived or brought back</summary>
    Archived = 13
}
