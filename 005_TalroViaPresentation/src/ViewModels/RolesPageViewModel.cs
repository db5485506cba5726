/*
 * Defines the display rows for a roles and permissions page. Immutable records carry preformatted
 * text for roles, people, affected people, history entries and role choices, while RoleMenuRow
 * holds per-menu values that change in place. Every type is tagged with the role-based-permissions
 * edition feature. RoleMenuRow raises PropertyChanged only for values that actually differ, so a
 * bound view refreshes just the changed fields.
 */
using System;
using System.ComponentModel;
using System.Linq;

using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.RoleBasedPermissions)]
public sealed record StaffRoleRow(Guid Uid, string Name, string Line, string PeopleCount, string PeopleNames, string Discount, string MoneyBack, string StockChange, string SeesCost, string Changed, bool IsOwner, bool IsArchived, string ArchivedText);

[EditionFeature(Feature.RoleBasedPermissions)]
public sealed class RoleMenuRow : INotifyPropertyChanged
{
    private string count;
    private bool isNone;
    private bool isAll;

    public RoleMenuRow(PermissionMenu menu, string name, string count, bool isNone, bool isAll)
    {
        this.Menu = menu;
        this.Name = name;
        this.count = count;
        this.isNone = isNone;
        this.isAll = isAll;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Menu and Name are fixed at construction; only the count and the two flags change, and only
    /// through Update.
    /// </summary>
    public PermissionMenu Menu { get; }
    public string Name { get; }
    public string Count => this.count;
    public bool IsNone => this.isNone;
    public bool IsAll => this.isAll;

    /// <summary>
    /// Each value is compared with the stored one and gets its own event, so calling this with
    /// unchanged values raises nothing; the count is compared ordinally, so a case-only difference
    /// still counts as a change.
    /// </summary>
    public void Update(string newCount, bool none, bool all)
    {
        if (!string.Equals(this.count, newCount, StringComparison.Ordinal))
        {
            this.count = newCount;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Count)));
        }
        if (this.isNone != none)
        {
            this.isNone = none;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsNone)));
        }
        if (this.isAll != all)
        {
            this.isAll = all;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsAll)));
        }
    }
}

[EditionFeature(Feature.RoleBasedPermissions)]
public sealed record RolePersonRow(Guid Uid, string Name, bool IsArchived);

[EditionFeature(Feature.RoleBasedPermissions)]
public sealed record AffectedPersonRow(string Name, string Pill);

[EditionFeature(Feature.RoleBasedPermissions)]
public sealed record RoleHistoryRow(string When, string Who, string What, string Before, string After, string Computer, bool IsNewest);

[EditionFeature(Feature.RoleBasedPermissions)]
public sealed record RoleChoiceRow(Guid Uid, string Name, string Line, int OnCount);
