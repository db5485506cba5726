namespace TalroVia.Domain.Procurement;

/// <summary>
/// One phone number on a supplier record, held in BOTH of its forms.
///
/// <para>
/// A supplier carries more than one phone and either may be the one in hand
/// when the buy arrives, so a record holds an ordered SET of these rather
/// than one scalar column.
/// </para>
///
/// <para>
/// BOTH forms are kept because they answer different questions: the
/// <see cref="Typed"/> form is what the operator keyed and presents, and the
/// <see cref="Canonical"/> form is the digit run the matcher compares
/// (<see cref="SupplierIdentifiers.NormalisePhone"/>). The store never
/// retrofits over a typed form: a number keyed 0500000001 keeps that value on
/// the record, and matching copes by reading the canonical form.
/// </para>
/// </summary>
public readonly record struct SupplierPhone(
    string Typed,
    string Canonical,
    bool IsPrimary)
{
    /// <summary>
    /// Builds the entry from the operator's own string, deriving the
    /// canonical form at the boundary so a caller cannot pair a form with a
    /// canonical it was not derived from. See <see cref="IsMatchable"/> for
    /// an entry with no canonical digits.
    /// </summary>
    public static SupplierPhone Of(string typed, bool isPrimary = false)
    {
        // A null typed value becomes empty, so it produces an unmatchable phone rather than
        // throwing. Trimming keeps stray spaces out of the stored typed form.
        var trimmed = (typed ?? string.Empty).Trim();
        // The canonical form is always taken from the trimmed typed string, so the two forms stay
        // paired.
        return new SupplierPhone(trimmed, SupplierIdentifiers.NormalisePhone(trimmed), isPrimary);
    }

    /// <summary>
    /// Whether this phone can take part in a match at all. A phone of
    /// punctuation alone normalises to nothing, and an empty canonical form
    /// must never be matchable — "no phone recorded" would otherwise equal
    /// every other supplier that did not record one.
    /// </summary>
    public bool IsMatchable => Canonical.Length > 0;
}
