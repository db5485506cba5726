using TalroVia.Core.Search;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// One phone number a supplier is reached on.
/// </summary>
/// <remarks>
/// <para>
/// A supplier's mobile is the counter's way of recognising them, so a supplier carries a
/// list of these rather than one phone: two numbers are common and owners add more. The
/// number as typed is kept for display and ordering, and the
/// <see cref="Canonical"/> form is what search matches against.
/// </para>
/// </remarks>
public readonly record struct SupplierPhone(
    // exactly as the owner typed it, for display and for ordering the list.
    string Typed,
    // canonical form, for matching, so the same number typed with or without separators matches
    string Canonical,
    // An operator can recognise an old number the supplier still answers on.
    bool Active)
{
   /// <summary>
   /// True for the number the supplier is usually reached on.
   /// </summary>
   public bool IsPrimary { get; init; }

    /// <summary>A supplier number from what the owner typed.</summary>
    public static SupplierPhone Of(string typed, bool active = true) =>
       new(typed ?? string.Empty, SupplierIdentifiers.NormalisePhone(typed ?? string.Empty), active);
}
