using System.Linq;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// A supplier — the person or firm the shop buys stock from.
/// </summary>
/// <remarks>
/// <para>
/// Pakistani suppliers hang off a mobile number at least as often as they hang off a shop
/// front, and that mobile is the one way an owner recognises them, so a supplier carries a
/// list of <see cref="SupplierPhone"/>s rather than one phone. Each number is kept as typed
/// and matched in its normalised form.
/// </para>
/// <para>
/// A supplier can also be a customer (<see cref="CustomerSeller"/>): they buy from the shop
/// while the shop buys from them.
/// </para>
/// <para>
/// The fiscal fields (NTN, STRN) matter where the buyer keeps input tax; the NTN is kept
/// as the owner typed it so it matches what the supplier's own FBR portal shows.
/// </para>
/// </remarks>
public sealed record Supplier(
    Guid Uid,
    // A shop calls its suppliers by code; may be empty where a supplier is added before
    // the shop has taken a code for it.
    string Code,
    string Name,
    // Urdu name, RTL-safe in display, stored as typed
    string? NameUrdu,
    // the firm, where one is known; a person answering for a family shop often has none
    string? CompanyName,
    string? ContactPerson,
    // A Pakistani supplier is reached by one or more mobiles, and that
    // number is how the counter recognises them.
    IReadOnlyList<SupplierPhone> Phones,
    string? Email,
    string? Address,
    string? City,
    // NTN and STRN, as the supplier says them; left as typed so they
    // still match the supplier's FBR portal.
    string? Ntn,
    string? Strn,
    // how many days the supplier grants for payment
    int PaymentTermsDays,
    // the credit limit, in scaled money units
    long CreditLimitScaledUnits,
    string? Note,
    SupplierStatus Status,
    // true where the supplier is also a customer of the shop; defaults false.
    bool CustomerSeller = false)
{
   /// <summary>True where the supplier can be named: by a name or by a typed phone number.</summary>
   public bool IsNameable =>
      !string.IsNullOrWhiteSpace(Name) || Phones.Any(phone => phone.Typed.Length > 0);

   /// <summary>The primary number, or the first number recorded when none is flagged primary.</summary>
   public SupplierPhone PrimaryPhone =>
      Phones.FirstOrDefault(
         phone => phone.IsPrimary,
         Phones.Count > 0 ? Phones[0] : SupplierPhone.Of(string.Empty, false));

   /// <summary>
   /// The name shown to a person: the name, or where there is none the company, or where
   /// there is neither the primary phone.
   /// </summary>
   public string DisplayName =>
      string.IsNullOrWhiteSpace(Name)
         ? (string.IsNullOrWhiteSpace(CompanyName) ? PrimaryPhone.Typed : CompanyName)
         : Name;
}
