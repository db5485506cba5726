using TalroVia.Core.Monetary;

using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;



/// <summary>
/// First-run defaults for the Customers screen. These are the walk-in customer that sales settle against
/// and the shipped customer groups. They are written once, rather than placed again by every port.
/// Groups that already exist, matched by uid or by name, are not added again.
/// </summary>
/// <remarks>
/// The walk-in customer is created only when the store holds none. When the store already holds one,
/// that existing customer is returned instead.
/// </remarks>
public sealed class CustomerSeeding
{
    private readonly ICustomerStore customers;
    private readonly ICustomerGroupStore groups;
    private readonly Currency currency;

    public CustomerSeeding(ICustomerStore customers, ICustomerGroupStore groups, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(groups);
        this.customers = customers;
        this.groups = groups;
        this.currency = currency;
    }

    /// <remarks>
    /// Module: Customers. Each shipped group carries a fixed <c>Uid</c>, a name and a colour.
    /// </remarks>
    public static IReadOnlyList<ShippedCustomerGroup> ShippedGroups { get; } =
    [
        new ShippedCustomerGroup(new Guid("0192d1a0-0000-7000-8000-0000000000b1"), "Retail",    "#2563EB"),
        new ShippedCustomerGroup(new Guid("0192d1a0-0000-7000-8000-0000000000b2"), "Wholesale", "#D97706"),
        new ShippedCustomerGroup(new Guid("0192d1a0-0000-7000-8000-0000000000b7"), "Party",     "#059669"),
        new ShippedCustomerGroup(new Guid("0192d1a0-0000-7000-8000-0000000000b3"), "Dealer",    "#7C3AED"),
        new ShippedCustomerGroup(new Guid("0192d1a0-0000-7000-8000-0000000000b6"), "Corporate", "#475569"),
    ];

    /// <remarks>The names of <see cref="ShippedGroups"/>, in the same order. Callers read this property rather than
    /// repeating the <c>"Retail"</c>/<c>"Wholesale"</c> literals.</remarks>
    public static IReadOnlyList<string> ShippedGroupNames { get; } = [.. ShippedGroups.Select(group => group.Name)];

    public static Guid WalkInUid { get; } = new("0192d1a0-0000-7000-8000-0000000000c1");

    public Customer Seed()
    {
        // The group list is read once, before any additions. Each shipped entry is then matched
        // against that snapshot.
        IReadOnlyList<CustomerGroup> held = groups.List();
        foreach (ShippedCustomerGroup shipped in ShippedGroups)
        {
            // A match on either uid or case-insensitive name counts as present. A user group named
            // "retail" with a different uid therefore blocks the shipped "Retail", and no second
            // group with the same name is added.
            if (!held.Any(group => group.Uid == shipped.Uid || string.Equals(group.Name, shipped.Name, StringComparison.OrdinalIgnoreCase)))
            {
                // Shipped groups are added with no price list and no credit limit of their own. The
                // fixed uids keep a rerun of Seed idempotent on every port.
                groups.Add(new CustomerGroup(shipped.Uid, shipped.Name, NameUrdu: string.Empty, DefaultPriceListUid: null, Colour: shipped.Colour));
            }
        }

        // The walk-in is looked up by the store's own walk-in query, not by WalkInUid. A walk-in
        // saved earlier under another uid is kept and returned, and no second one is written.
        Customer? existing = customers.FindWalkIn();
        if (existing is not null)
        {
            return existing;
        }

        // The walk-in has zero credit in the host currency and an active status. Sales that name
        // no customer settle against this record.
        Customer walkIn = new(
            WalkInUid,
            string.Empty,
            "Walk-in",
            string.Empty,
            Array.Empty<CustomerPhone>(),
            Array.Empty<CustomerAddress>(),
            string.Empty,
            string.Empty,
            string.Empty,
            null,
            null,
            string.Empty,
            true,
            true,
            new CreditTerms(Money.Zero(currency), 0, null, true, false),
            CustomerStatus.Active);
        // Groups are seeded before this point even when the walk-in already exists. A rerun still
        // fills in any missing shipped groups.
        customers.Save(walkIn);
        return walkIn;
    }
}
