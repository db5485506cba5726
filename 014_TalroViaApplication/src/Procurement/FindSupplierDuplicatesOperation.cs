using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One supplier that resembles a duplicate question, and why it does.
/// </summary>
public readonly record struct SupplierMatch(
    System.Guid SupplierUid,
    string Name,
    string Phone,
    string City,
    bool IsArchived,
    SupplierDuplicateReason Reason);

/// <summary>
/// The suppliers a duplicate question is answered with.
/// </summary>
/// <remarks>
/// Empty is the overwhelmingly common answer — the dialog stays silent and the
/// save proceeds.
/// </remarks>
public readonly record struct SupplierDuplicates(System.Collections.Generic.IReadOnlyList<SupplierMatch> Matches)
{
    /// <summary>The resemblances, most forceful first; never null.</summary>
    public System.Collections.Generic.IReadOnlyList<SupplierMatch> Items =>
        Matches ?? System.Array.Empty<SupplierMatch>();
}

/// <summary>
/// Finds suppliers a typed name or phone might be a repeat of — before the save,
/// while the clerk is still there to answer for it.
/// </summary>
/// <remarks>
/// A matching phone is reported ahead of a similar name, and a supplier found by
/// its phone is not reported a second time for its name.
/// </remarks>
public sealed class FindSupplierDuplicatesOperation
    : TalroVia.Application.Security.GuardedOperation<SupplierDuplicateQuestion, SupplierDuplicates>
{
    /// <summary>How many suppliers the directory is read up to.</summary>
    private const int DirectoryBound = 2_000;

    /// <summary>
    /// The shortest digit run compared when the asked phone cannot be read as a
    /// number.
    /// </summary>
    private const int MinimumDigitsToCompare = 6;

    /// <summary>
    /// The most resemblances shown. A shortlist of thirty is a list a clerk scrolls
    /// rather than reads.
    /// </summary>
    private const int MostOffered = 5;

    private readonly ISupplierStore suppliers;

    /// <summary>Creates the operation.</summary>
    public FindSupplierDuplicatesOperation(
        ISupplierStore suppliers,
        TalroVia.Core.Auditing.IAuditWriter audit,
        System.Guid branchUid,
        System.Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Checked here so the store cannot be null when ExecuteAsync reads the directory.
        System.ArgumentNullException.ThrowIfNull(suppliers);
        System.ArgumentNullException.ThrowIfNull(audit);
        this.suppliers = suppliers;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.SupplierCreate;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

    /// <inheritdoc />
    protected override System.Threading.Tasks.Task<SupplierDuplicates> ExecuteAsync(
        UserActor actor,
        SupplierDuplicateQuestion request,
        System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(actor);
        System.ArgumentNullException.ThrowIfNull(request);

        // Both the parsed and the raw digit forms are kept because either can decide a phone
        // match.
        var asked = SupplierPhone.Of(request.Phone);
        string askedDigits = DigitsOf(request.Phone);
        // Trimmed so a name of only spaces counts as empty and name matching is skipped.
        string name = (request.Name ?? string.Empty).Trim();

        // Nothing typed into either field is a new supplier, not a duplicate of one
        // — and "would be first" is how an empty phone would otherwise match the
        // one supplier whose phone is empty as well.
        if (!asked.IsMatchable && askedDigits.Length < MinimumDigitsToCompare && name.Length == 0)
        {
            return System.Threading.Tasks.Task.FromResult(new SupplierDuplicates(System.Array.Empty<SupplierMatch>()));
        }

        var sameNumber = new System.Collections.Generic.List<SupplierMatch>();
        var sameName = new System.Collections.Generic.List<SupplierMatch>();

        // Over the directory rather than over a query: a substring filter would
        // miss "01712-345678" against "01712345678", and the comparison this needs
        // is canonical on one side and typed on the other.
        foreach (Supplier supplier in suppliers.List(SupplierQuery.All(DirectoryBound)))
        {
            // Excludes the supplier being edited so it is not offered as a duplicate of itself;
            // when ExcludingUid is null no supplier is excluded.
            if (supplier.Uid == request.ExcludingUid)
            {
                continue;
            }

            // A supplier matched by phone skips the name test, so it is listed once and under its
            // stronger reason.
            if (HoldsPhone(supplier, asked, askedDigits))
            {
                sameNumber.Add(Match(supplier, SupplierDuplicateReason.SamePhone));
                continue;
            }

            if (name.Length > 0
                && SupplierNameSimilarity.AreSimilar(name, supplier.DisplayName))
            {
                sameName.Add(Match(supplier, SupplierDuplicateReason.SimilarName));
            }
        }

        var shown = new System.Collections.Generic.List<SupplierMatch>();
        // Phone matches come first and the cap applies after, so name matches fill only the places
        // left; six phone matches show five and no names.
        shown.AddRange(System.Linq.Enumerable.Take(
            System.Linq.Enumerable.Concat(sameNumber, sameName),
            MostOffered));

        return System.Threading.Tasks.Task.FromResult(new SupplierDuplicates(shown.AsReadOnly()));
    }

    /// <summary>
    /// Whether a supplier holds the asked phone under any of its numbers.
    /// </summary>
    private static bool HoldsPhone(Supplier supplier, SupplierPhone asked, string askedDigits)
    {
        foreach (SupplierPhone held in supplier.Phones)
        {
            // When both parse, only the canonical forms are compared and the digit fallback is
            // skipped for this held phone.
            if (asked.IsMatchable && held.IsMatchable)
            {
                if (held.Canonical == asked.Canonical)
                {
                    return true;
                }
                continue;
            }

            // Unparseable phones compare on their digits alone — two spellings of
            // the same overseas number, or an old imported line that would not
            // parse when the shop first met it. Small numbers are deliberately not
            // compared this way, for the reason on MinimumDigitsToCompare.
            if ((!asked.IsMatchable || !held.IsMatchable)
                && askedDigits.Length >= MinimumDigitsToCompare
                && DigitsOf(held.Typed) == askedDigits)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Projects a supplier into the answer's shape.</summary>
    private static SupplierMatch Match(Supplier supplier, SupplierDuplicateReason reason) =>
        new(
            supplier.Uid,
            supplier.DisplayName,
            supplier.PrimaryPhone.Typed,
            supplier.City,
            supplier.Status == SupplierStatus.Archived,
            reason);

    /// <summary>Every digit in a string, in order.</summary>
    private static string DigitsOf(string? typed)
    {
        // Only ASCII digits count, so separators such as "-" or spaces are dropped; "01712-345678"
        // yields "01712345678".
        var digits = System.Linq.Enumerable.Where(typed ?? string.Empty, System.Char.IsAsciiDigit);
        return new string(System.Linq.Enumerable.ToArray(digits));
    }
}
