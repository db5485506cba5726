/*
 * Lists the people who can be chosen as salespeople, read from the user store on each call. People
 * not flagged as salespeople or not active are left out, and the rest come back as id-and-name
 * pairs in name order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.SalespersonCommission;

/// <summary>
/// Salespeople from the staff list: the active people marked as salespeople, by name.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public sealed class StaffListSalespeople : ISalespeopleSource
{
    private readonly IUserStore users;

    public StaffListSalespeople(IUserStore users)
    {
        ArgumentNullException.ThrowIfNull(users);
        this.users = users;
    }

    /// <summary>
    /// Names are compared case-insensitively in the current culture, and ties fall back to Uid so
    /// the order stays stable.
    /// </summary>
    public IReadOnlyList<Salesperson> Offered() => [.. users.List()
        .Where(person => person.IsSalesperson && person.Status == UserStatus.Active)
        .Select(person => new Salesperson(person.Uid, SalespersonNames.Of(person)))
        .OrderBy(person => person.Name, StringComparer.CurrentCultureIgnoreCase)
        .ThenBy(person => person.Uid)];
}
