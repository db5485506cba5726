using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>How handing the store over to a new administrator ended.</summary>
[EditionFeature(Feature.StaffPermissions)]
public enum HandOverVerdict
{
    /// <summary>
    /// The handover was saved; value 4 is left unused.
    /// </summary>
    Saved = 1,
    /// <summary>
    /// A handover PIN must be exactly four digits.
    /// </summary>
    PinNotFourDigits = 2,
    PinsDiffer = 3,
    PasswordTooShort = 5,
    PasswordsDiffer = 6,
    PasswordRefused = 7,
    NotAdministrator = 8,
    AccessRefused = 9,
    NotCoordinator = 10,
    /// <summary>
    /// The PIN salt was not granted.
    /// </summary>
    PinSaltNotGranted = 11,
    Refused = 12,
}

/// <summary>The version of the permission catalogue last applied.</summary>
public interface IPermissionCatalogVersionStore
{
    /// <summary>
    /// Reads the last applied version of the permission catalogue.
    /// </summary>
    int Read();

    /// <summary>
    /// Records the applied version with how many permissions it held.
    /// </summary>
    void Write(int version, int permissionCount);
}

/// <summary>The limits attached to permissions.</summary>
public interface IPermissionLimits
{
    /// <summary>
    /// The limit attached to one permission.
    /// </summary>
    PermissionLimit LimitFor(PermissionKey permission);
}

/// <summary>The permissions a user holds.</summary>
public interface IPermissionSet
{
    /// <summary>
    /// True when the user holds the permission.
    /// </summary>
    bool Has(PermissionKey permission);
}

/// <summary>The history of a role's permissions and assignments.</summary>
[EditionFeature(Feature.StaffPermissions)]
public interface IRoleHistorySource
{
    /// <summary>
    /// At most limit permission changes for the role.
    /// </summary>
    IReadOnlyList<RoleAuditRow> PermissionChanges(Guid roleUid, int limit);

    /// <summary>
    /// Assignments are looked up by role name, not by uid.
    /// </summary>
    IReadOnlyList<RoleAuditRow> Assignments(string roleName, int limit);

    /// <summary>
    /// Maps user uids to display names for the audit rows.
    /// </summary>
    IReadOnlyDictionary<Guid, string> PeopleNames(IReadOnlyCollection<Guid> people);

    /// <summary>
    /// Maps register uids to computer names.
    /// </summary>
    IReadOnlyDictionary<Guid, string> ComputerNames(IReadOnlyCollection<Guid> registers);
}

/// <summary>The role merges still to be recorded.</summary>
public interface IRoleMergeAuditStore
{
    /// <summary>
    /// Merges whose audit row has not yet been written.
    /// </summary>
    IReadOnlyList<RoleMergeRecord> Pending();

    /// <summary>
    /// Marks one user's merge from a role as recorded.
    /// </summary>
    void Complete(Guid userUid, Guid fromRoleUid);
}

/// <summary>Which shipped permission grants were already offered to a role.</summary>
public interface IShippedRoleGrantStore
{
    /// <summary>
    /// Each shipped grant is offered to a role once; WasOffered tells whether it already was.
    /// </summary>
    bool WasOffered(Guid roleUid, string permissionName);

    /// <summary>
    /// Records the offer and whether it actually changed the role.
    /// </summary>
    void RecordOffered(Guid roleUid, string permissionName, bool changedTheRole);
}

/// <summary>A staff member's recent activity.</summary>
[EditionFeature(Feature.StaffPermissions)]
public interface IStaffActivitySource
{
    /// <summary>
    /// At most limit of the most recent events.
    /// </summary>
    IReadOnlyList<StaffEvent> Recent(Guid userUid, int limit);
}

/// <summary>Why a staff member cannot be archived, or null when they can.</summary>
[EditionFeature(Feature.StaffPermissions)]
public interface IStaffArchiveCheck
{
    /// <summary>
    /// Null means the staff member can be archived.
    /// </summary>
    StaffArchiveRefusal? Refusal(Guid userUid);
}

/// <summary>How permissions are grouped.</summary>
public enum PermissionGroup
{
    /// <summary>
    /// How permissions are grouped when listed.
    /// </summary>
    SalesAndPos = 1,
    Customers = 2,
    CatalogAndPricing = 3,
    Inventory = 4,
    Procurement = 5,
    Orders = 6,
    CashAndFinance = 7,
    Reports = 8,
    Administration = 9,
    Approvals = 10,
}

/// <summary>The kind of limit a permission carries.</summary>
[EditionFeature(Feature.StaffPermissions)]
public enum PermissionLimitKind
{
    /// <summary>
    /// The permission carries no limit.
    /// </summary>
    None = 1,
    Discount = 2,
    /// <summary>
    /// A limit on money given back.
    /// </summary>
    MoneyBack = 3,
    StockChange = 4,
}

/// <summary>How much of a permission line a role holds.</summary>
[EditionFeature(Feature.StaffPermissions)]
public enum PermissionLineState
{
    /// <summary>
    /// Partly means the role holds some of the line's permissions but not all.
    /// </summary>
    Off = 1,
    Partly = 2,
    On = 3,
}

/// <summary>The menu a permission is listed under.</summary>
[EditionFeature(Feature.StaffPermissions)]
public enum PermissionMenu
{
    /// <summary>
    /// The menu a permission is listed under.
    /// </summary>
    Selling = 1,
    Orders = 2,
    Products = 3,
    Stock = 4,
    Purchases = 5,
    Customers = 6,
    Money = 7,
    Reports = 8,
    Staff = 9,
    Setup = 10,
}

/// <summary>The unit a permission's threshold is written in.</summary>
public enum PermissionThresholdUnit
{
    /// <summary>
    /// The threshold has no unit, for a permission without one.
    /// </summary>
    None = 1,
    /// <summary>
    /// A percentage threshold, set against Money for an amount.
    /// </summary>
    Percentage = 2,
    Money = 3,
}
