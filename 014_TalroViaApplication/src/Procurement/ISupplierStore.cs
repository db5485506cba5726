using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>The data the supplier screens draw on.</summary>
public interface ISupplierStore
{
    /// <summary>The supplier, or <see langword="null"/>. Reached only by uid.</summary>
    Supplier? Find(Guid uid);

    /// <summary>
    /// Suppliers matching <paramref name="query"/>, alphabetical by name. The arrangement is
    /// not the caller's choice to make — every surface wants the same order.
    /// </summary>
    IReadOnlyList<Supplier> List(SupplierQuery query);

    /// <summary>Record a brand-new supplier this computer made.</summary>
    void Add(Supplier supplier);

    /// <summary>
    /// Write back a supplier already known — an edit, an archive or a restore — carrying its own
    /// concurrency token. Throws the store's concurrency error if another writer got there first.
    /// </summary>
    void Update(Supplier supplier);

    /// <summary>
    /// Whether <paramref name="code"/> already names a live supplier other than the one given — the
    /// operator's own label, compared the way the shop's own numbering is, so that two suppliers do not
    /// end up sharing the one a phone refers to. Archived suppliers do not reserve their codes: an
    /// archive is a record turned away, and the label is free for the next supplier.
    /// </summary>
    bool CodeIsTaken(string code, Guid excluding);

    /// <summary>
    /// The already-keyed bill number the supplier has on this same (normalised) figure, or the
    /// pure-empty string when this computer holds no standing (unvoided) bill of theirs under it. Archived suppliers are
    /// included — a bill on file is a bill on file, so keying the number again still has to say so.
    /// Reached by uid alone: one supplier's number means nothing to another.
    /// </summary>
    string EarlierBillWith(Guid supplierUid, string supplierBillNumber);
}
