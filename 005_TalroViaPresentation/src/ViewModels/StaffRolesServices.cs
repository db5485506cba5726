using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Everything Staff and roles needs beyond its database (Feature.StaffRoles).</summary>
[EditionFeature(Feature.StaffRoles)]
public sealed record StaffRolesServices(
    RoleAdministration Administration, RoleCopier Copier, RoleHistoryReader History,
    IRoleStore Roles, IUserRoleStore Assignments, IUserStore Users, IActorSource Actors,
    IWriteOwnershipQuery WriteOwnership, ILocaliser Localiser, IValueFormatter Formatter,
    Currency Currency, Func<string> ComputerName, Func<DateTimeOffset> Now)
{
    public INotifier Notifier { get; init; }

    public DraftLeaveGuard DraftLeave { get; init; }
}

/// <summary>Turns a permission matrix into the words a reviewer reads (Feature.StaffRoles).</summary>
[EditionFeature(Feature.StaffRoles)]
public sealed class StaffRoleWording
{
    private readonly StaffRolesServices services;

    public StaffRoleWording(StaffRolesServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
    }

    private ILocaliser Localiser => services.Localiser;

    /// <summary>One catalogued message, no arguments.</summary>
    public string T(ResourceKey key) => Localiser.Text(key);

    /// <summary>One catalogued message with its named arguments.</summary>
    public string T(ResourceKey key, params (string Name, string Value)[] arguments) =>
        Localiser.Text(key, arguments.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal));

    /// <summary>A spelled count and the one catalogued phrase that agrees with it.</summary>
    public string Plural(ResourceKey key, int count, params (string Name, string Value)[] arguments)
    {
        var values = arguments.ToDictionary(pair => pair.Name, pair => pair.Value, StringComparer.Ordinal);
        // The spelled count is written after the caller's arguments, so a caller's own "count" is
        // always overwritten by this one.
        values["count"] = services.Formatter.Count(count);
        return Localiser.Plural(key, count, values);
    }

    /// <summary>A number set bare for `{n}` because the sentence already carries its unit word.</summary>
    public string Plain(int value) => services.Formatter.Count(value);

    /// <summary>The name a role carries — the Administrator role reads as the owner's.</summary>
    public string RoleName(Role role)
    {
        ArgumentNullException.ThrowIfNull(role);
        // Only the Administrator role is renamed; every other role shows its stored name as typed.
        return IsOwner(role) ? T(StaffRolesStringKeys.OwnerName) : role.Name;
    }

    /// <summary>The Administrator role, whatever its stored wording.</summary>
    /// <remarks>The name reads `Administrator` for every account, but the database insists on it once, so testing the words against the catalogued one would accuse every other language's wording of being someone else's role.</remarks>
    public static bool IsOwner(Role role) => role?.Uid == ShippedRoles.AdministratorUid;

    /// <summary>A job's description: the catalogued one when it is a shipped job, the author's own otherwise.</summary>
    public string RoleLine(Role role)
    {
        ArgumentNullException.ThrowIfNull(role);
        if (IsOwner(role))
        {
            return T(StaffRolesStringKeys.OwnerLine);
        }
        // An author's description wins over the catalogued line, even on a shipped role.
        if (role.Description.Length > 0)
        {
            return role.Description;
        }
        // Only system roles map to a catalogued line, and only by their shipped Uid; a system role
        // with an unknown Uid, like any custom role without a description, reads as empty.
        ResourceKey? shipped = role.IsSystem switch
        {
            false => null,
            _ when role.Uid == ShippedRoles.ManagerUid => StaffRolesStringKeys.LineManager,
            _ when role.Uid == ShippedRoles.SupervisorUid => StaffRolesStringKeys.LineSupervisor,
            _ when role.Uid == ShippedRoles.CashierUid => StaffRolesStringKeys.LineCashier,
            _ when role.Uid == ShippedRoles.StorekeeperUid => StaffRolesStringKeys.LineStorekeeper,
            _ when role.Uid == ShippedRoles.AccountantUid => StaffRolesStringKeys.LineAccountant,
            _ when role.Uid == ShippedRoles.ViewerUid => StaffRolesStringKeys.LineViewer,
            _ => null
        };
        return shipped is { } key ? T(key) : string.Empty;
    }
    /// <summary>A person as the wording reads them — display name first, then the full name, then the username.</summary>
    public static string PersonName(User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Each name is checked by length, so an empty display name falls through to the full name
        // and then to the username; a null name would throw.
        return user.DisplayName.Length > 0
            ? user.DisplayName
            : user.FullName.Length > 0 ? user.FullName : user.Username.Display;
    }

    /// <summary>What the line is called.</summary>
    public string LineLabel(PermissionLine line) => T(StaffRolesStringKeys.LineLabels[line.Id]);

    /// <summary>What the line grants, spelled out — empty for a line that has nothing to say beyond its name.</summary>
    public string LineHelp(PermissionLine line) =>
        StaffRolesStringKeys.LineHelps.TryGetValue(line.Id, out var key) ? T(key) : string.Empty;

    /// <summary>What one line means — its limit spelled in when the person holds it with one.</summary>
    public string LinePhrase(PermissionLine line, PermissionLimit limit) =>
        limit.IsHeld && !limit.IsUnbounded && StaffRolesStringKeys.LineLimitPhrases.TryGetValue(line.Id, out var key)
            ? T(key, ("limit", LimitText(line.Limit, limit)))
            : T(StaffRolesStringKeys.LinePhrases[line.Id]);

    /// <summary>A menu's name.</summary>
    public string MenuName(PermissionMenu menu) => T(StaffRolesStringKeys.Menus[menu.ToString()]);

    /// <summary>What a limit costs, money and percentage both spelled for the reader.</summary>
    public string LimitText(PermissionLimitKind kind, PermissionLimit limit)
    {
        if (!limit.IsHeld)
        {
            return T(StaffRolesStringKeys.NotHeld);
        }
        if (limit.IsUnbounded)
        {
            return T(StaffRolesStringKeys.NoLimit);
        }
        return kind == PermissionLimitKind.Discount
            ? services.Formatter.Percent(limit.ScaledUnits / 1_000_000m)
            : services.Formatter.Amount(Money.FromScaledUnits(limit.ScaledUnits, services.Currency));
    }

    /// <summary>A limit as the box carries it, ready to be read back — empty when the line has none to show.</summary>
    public string LimitBoxText(PermissionLimitKind kind, PermissionLimit limit) =>
        !limit.IsHeld || limit.IsUnbounded
            ? string.Empty
            : kind == PermissionLimitKind.Discount
                ? services.Formatter.Number(limit.ScaledUnits / 10_000m, 4)
                : services.Formatter.Editable(Money.FromScaledUnits(limit.ScaledUnits, services.Currency));

    /// <summary>
    /// Reads a limit box back, the inverse of <see cref="LimitBoxText"/>: an empty box is no ceiling; a
    /// discount is a percentage from 0 to 100, money back and a stock change an amount. Text
    /// that does not read, or a negative figure, is refused.
    /// </summary>
    public bool TryReadLimit(PermissionLimitKind kind, string? text, out PermissionLimit limit)
    {
        limit = PermissionLimit.Unbounded;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        switch (kind)
        {
            case PermissionLimitKind.Discount:
                if (NumericInput.TryParse(text, services.Formatter.Profile, out decimal percent) && percent is >= 0m and <= 100m)
                {
                    limit = PermissionLimit.UpTo((long)decimal.Round(percent * 10_000m, MidpointRounding.AwayFromZero));
                    return true;
                }

                return false;
            default:
                if (NumericInput.TryParseAmount(text, services.Formatter.Profile, services.Currency, out Money amount) && amount.ScaledUnits >= 0)
                {
                    limit = PermissionLimit.UpTo(amount.ScaledUnits);
                    return true;
                }

                return false;
        }
    }

    /// <summary>Items joined by the locale's own connective.</summary>
    public string Join(IReadOnlyList<string> items, bool or)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count == 0)
        {
            return string.Empty;
        }
        if (items.Count == 1)
        {
            return items[0];
        }
        // All items but the last are joined with the separator, and the two-part phrase then adds
        // the last. For the items a, b and c this gives "a, b" joined to "c" with the locale's and
        // or or.
        string first = string.Join(T(StaffRolesStringKeys.JoinSeparator), items.Take(items.Count - 1));
        return T(or ? StaffRolesStringKeys.JoinOrTwo : StaffRolesStringKeys.JoinAndTwo,
            ("first", first), ("second", items[^1]));
    }

    /// <summary>The pending changes as one line each, limit lines carrying both figures.</summary>
    public IReadOnlyList<string> ChangeLines(IReadOnlyList<RoleChangeItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        return [.. items.Select(item => item.Kind switch
        {
            RoleChangeKind.TurnedOn => T(StaffRolesStringKeys.AuditOn, ("line", LineLabel(item.Line))),
            RoleChangeKind.TurnedOff => T(StaffRolesStringKeys.AuditOff, ("line", LineLabel(item.Line))),
            RoleChangeKind.LimitChanged => T(StaffRolesStringKeys.AuditLimit,
                ("line", LineLabel(item.Line)), ("before", LimitText(item.Line.Limit, item.Before)),
                ("after", LimitText(item.Line.Limit, item.After))),
            _ => Plural(StaffRolesStringKeys.AuditOther, item.OtherCount)
        })];
    }

    /// <summary>One history page's three columns — change, earlier, now.</summary>
    public (string Change, string Earlier, string Now) HistoryColumns(RoleChangeItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        string off = T(StaffRolesStringKeys.HistoryOff);
        string on = T(StaffRolesStringKeys.HistoryOn);
        return item.Kind switch
        {
            // Added: before the line was off, after it is on.
            RoleChangeKind.TurnedOn => (LineLabel(item.Line), off, on),
            RoleChangeKind.TurnedOff => (LineLabel(item.Line), on, off),
            // Before is what the line said, after what it says now.
            RoleChangeKind.LimitChanged => (T(StaffRolesStringKeys.HistoryLimit, ("line", LineLabel(item.Line))),
                LimitText(item.Line.Limit, item.Before), LimitText(item.Line.Limit, item.After)),
            _ => (Plural(StaffRolesStringKeys.AuditOther, item.OtherCount), T(StaffRolesStringKeys.NotHeld), T(StaffRolesStringKeys.NotHeld))
        };
    }

    /// <summary>The confirm button's line: what the chosen person is about to lose or gain, and nobody else's.</summary>
    public string PersonPill(IReadOnlyList<RoleChangeItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Zero or several changes get a counted summary; only a single change is named in full.
        if (items.Count != 1)
        {
            return Plural(StaffRolesStringKeys.PersonChanges, items.Count);
        }
        RoleChangeItem item = items[0];
        return item.Kind switch
        {
            RoleChangeKind.TurnedOn => T(StaffRolesStringKeys.PersonGets, ("line", LineLabel(item.Line))),
            RoleChangeKind.TurnedOff => T(StaffRolesStringKeys.PersonLoses, ("line", LineLabel(item.Line))),
            RoleChangeKind.LimitChanged => T(StaffRolesStringKeys.PersonLimit, ("line", LineLabel(item.Line))),
            _ => Plural(StaffRolesStringKeys.PersonChanges, item.OtherCount)
        };
    }
}
