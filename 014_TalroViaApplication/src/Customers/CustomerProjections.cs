using TalroVia.Application.Security;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// Customer — name reads; phones, addresses, email and the two national ids read under
/// <c>customer.view_pii</c>.
/// </summary>
public static class CustomerProjections
{
    /// <summary>The contact methods a caller without <c>customer.view_pii</c> does not read.</summary>
    public const string PhonesField = "phones";

    /// <summary>The delivery address, withheld together with <see cref="PhonesField"/>.</summary>
    public const string AddressesField = "addresses";

    /// <summary>The customer's email, withheld with the phones and the addresses.</summary>
    public const string EmailField = "email";

    /// <summary>The customer's CNIC — an identifier and a national one, so withheld under the same permission.</summary>
    public const string CnicField = "cnic";

    /// <summary>The customer's NTN, withheld with the CNIC.</summary>
    public const string NtnField = "ntn";

    /// <summary>Every contact method, for the screen that asks which of them the caller had to do without.</summary>
    public static IReadOnlyList<string> PersonalFields { get; } =
        [PhonesField, AddressesField, EmailField, CnicField, NtnField];

    /// <summary>A customer as a roster or screen reads it.</summary>
    public static PermittedProjection<Customer> ForCustomer(IPermissionSet permissions)
    {
        // A null permission set is rejected at once, so it never reads as "no permissions" and
        // quietly hides everything.
        ArgumentNullException.ThrowIfNull(permissions);

        // A field with a null permission is shown to every caller. Only the five personal fields
        // below are gated, all by the same customer.view_pii permission. A new personal field
        // needs that permission here and an entry in PersonalFields.
        return new PermittedProjection<Customer>(
            [
                new DataField<Customer>("uid", null, customer => customer.Uid),
                new DataField<Customer>("code", null, customer => customer.Code),
                new DataField<Customer>("name", null, customer => customer.Name),
                new DataField<Customer>("name_urdu", null, customer => customer.NameUrdu),
                new DataField<Customer>("group_uid", null, customer => customer.GroupUid),
                new DataField<Customer>("price_list_uid", null, customer => customer.PriceListUid),
                new DataField<Customer>("note", null, customer => customer.Note),
                new DataField<Customer>("is_credit_blocked", null, customer => customer.IsCreditBlocked),
                new DataField<Customer>("is_walk_in", null, customer => customer.IsWalkIn),
                new DataField<Customer>("status", null, customer => (int)customer.Status),
                new DataField<Customer>(
                    PhonesField, Permissions.CustomerViewPii, customer => customer.Phones),
                new DataField<Customer>(
                    AddressesField, Permissions.CustomerViewPii, customer => customer.Addresses),
                new DataField<Customer>(
                    EmailField, Permissions.CustomerViewPii, customer => customer.Email),
                new DataField<Customer>(
                    CnicField, Permissions.CustomerViewPii, customer => customer.Cnic),
                new DataField<Customer>(
                    NtnField, Permissions.CustomerViewPii, customer => customer.Ntn),
            ],
            permissions);
    }
}
