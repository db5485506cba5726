using System.Collections.Immutable;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Records a supplier — the single commercial party for what we
/// buy, substitute stock or credit-purchase. A new supplier is born
/// Active (the archive and revival verbs live on <see cref="ArchiveSupplierOperation"/>);
/// an edit preserves the file's uid, provenance and status through
/// <c>with</c>, so correcting a telephone number leaves every purchase
/// already recorded against this supplier standing on the right file.
///
/// The code, when one is typed, must be unique: two suppliers sharing a
/// display code would let the printed slip misidentify whose account a
/// goods receipt was credited to. A blank code is a first-class answer.
/// </summary>
public sealed class SaveSupplierOperation : GuardedOperation<SaveSupplier, SupplierOutcome>
{
    private readonly ISupplierStore suppliers;
    private readonly IIdGenerator ids;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public SaveSupplierOperation(
        ISupplierStore suppliers,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        // The audit writer is also handed to the base guard. It is checked here because this class
        // writes its own events with it as well.
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);

        this.suppliers = suppliers;
        this.ids = ids;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.SupplierCreate;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

    protected override async Task<SupplierOutcome> ExecuteAsync(
        UserActor actor,
        SaveSupplier request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Guid.Empty is the only signal for a new supplier. Any other uid must already be on file.
        var creating = request.Uid == Guid.Empty;
        Supplier? stored = creating ? null : suppliers.Find(request.Uid);

        if (!creating && stored is null)
        {
            return new SupplierOutcome(SupplierVerdict.UnknownSupplier, Guid.Empty);
        }

        var code = (request.Code ?? string.Empty).Trim();
        // The current uid is excluded, so an edit may keep its own code. On create, Guid.Empty is
        // excluded, which matches no saved file.
        if (code.Length > 0 && suppliers.CodeIsTaken(code, request.Uid))
        {
            // On create this outcome carries Guid.Empty, because no uid has been issued yet.
            return new SupplierOutcome(SupplierVerdict.CodeTaken, request.Uid);
        }

        // At most one phone is stored, and a blank one leaves the list empty rather than holding
        // an empty entry.
        var phone = SupplierPhone.Of(request.Phone, true);
        var phones = phone.Typed.Length > 0 ? new[] { phone } : Array.Empty<SupplierPhone>();

        Supplier candidate;
        if (stored is not null)
        {
            // The with expression carries over Uid, Status and the final flag from the stored
            // file. Only the edited fields change.
            candidate = stored with
            {
                Code = code.Length > 0 ? code : null,
                Name = (request.Name ?? string.Empty).Trim(),
                NameUrdu = (request.NameUrdu ?? string.Empty).Trim(),
                CompanyName = (request.CompanyName ?? string.Empty).Trim(),
                ContactPerson = (request.ContactPerson ?? string.Empty).Trim(),
                Phones = phones,
                Email = (request.Email ?? string.Empty).Trim(),
                Address = (request.Address ?? string.Empty).Trim(),
                City = (request.City ?? string.Empty).Trim(),
                Ntn = SupplierIdentifiers.NormaliseTaxNumber(request.Ntn),
                Strn = SupplierIdentifiers.NormaliseTaxNumber(request.Strn),
                PaymentTermsDays = Math.Max(0, request.PaymentTermsDays),
                CreditLimitScaledUnits = Math.Max(0L, request.CreditLimitScaledUnits),
                Note = (request.Note ?? string.Empty).Trim(),
            };
        }
        else
        {
            // A new file always starts Active with the final flag false, whatever the request
            // holds.
            candidate = new Supplier(
                ids.NewId(),
                code.Length > 0 ? code : null,
                (request.Name ?? string.Empty).Trim(),
                (request.NameUrdu ?? string.Empty).Trim(),
                (request.CompanyName ?? string.Empty).Trim(),
                (request.ContactPerson ?? string.Empty).Trim(),
                phones,
                (request.Email ?? string.Empty).Trim(),
                (request.Address ?? string.Empty).Trim(),
                (request.City ?? string.Empty).Trim(),
                SupplierIdentifiers.NormaliseTaxNumber(request.Ntn),
                SupplierIdentifiers.NormaliseTaxNumber(request.Strn),
                Math.Max(0, request.PaymentTermsDays),
                Math.Max(0L, request.CreditLimitScaledUnits),
                (request.Note ?? string.Empty).Trim(),
                SupplierStatus.Active,
                false);
        }

        // The nameable check runs on the fully built candidate and before any store call, so a
        // refusal writes nothing.
        if (!candidate.IsNameable)
        {
            return new SupplierOutcome(SupplierVerdict.NameOrPhoneRequired, request.Uid);
        }

        // The audit below is written only after the store has accepted the add or update.
        if (stored is null)
        {
            suppliers.Add(candidate);
        }
        else
        {
            suppliers.Update(candidate);
        }

        await audit.WriteAsync(
            new AuditEvent
            {
                Action = stored is null ? AuditAction.PartyCreated : AuditAction.PartyFinancialFieldEdited,
                EntityType = AuditEntityType.Supplier,
                EntityUid = candidate.Uid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                BeforeValue = stored is null ? AuditValue.Absent : AuditValue.FromText(Describe(stored)),
                AfterValue = AuditValue.FromText(Describe(candidate)),
            },
            cancellationToken).ConfigureAwait(false);

        return new SupplierOutcome(SupplierVerdict.Applied, candidate.Uid);
    }

    /// <summary>
    /// Invariant formatting keeps the audit text the same on every machine locale. A missing code
    /// prints as nothing after "code=".
    /// </summary>
    private static string Describe(Supplier supplier) =>
        FormattableString.Invariant(
            $"{supplier.DisplayName} code={supplier.Code ?? string.Empty} phone={supplier.PrimaryPhone.Typed}");
}

/// <summary>
/// Moves a supplier between <see cref="SupplierStatus.Active"/> and
/// <see cref="SupplierStatus.Archived"/>. There is deliberately no
/// hard-delete verb: a supplier already attached to a goods receipt still
/// resolves for statements, byte-identical slip reprints and supplier
/// returns after archival — only the default screen list stops showing
/// it — so the ledger survives the retirement of the party it names.
/// </summary>
/// <remarks>
/// The operation has exactly two legitimate states: <c>true</c> archives
/// the supplier, and <c>false</c> can only ever mean "put this one back
/// on the active list".
/// </remarks>
public sealed class ArchiveSupplierOperation : GuardedOperation<(Guid Uid, bool Archived), SupplierOutcome>
{
    private readonly ISupplierStore suppliers;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public ArchiveSupplierOperation(
        ISupplierStore suppliers,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(audit);

        this.suppliers = suppliers;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.SupplierArchive;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

    protected override async Task<SupplierOutcome> ExecuteAsync(
        UserActor actor,
        (Guid Uid, bool Archived) request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // No ThrowIfNull is needed for the request, because a value tuple cannot be null.
        var stored = suppliers.Find(request.Uid);
        if (stored is null)
        {
            // Unlike the save path, an unknown uid echoes the requested uid back.
            return new SupplierOutcome(SupplierVerdict.UnknownSupplier, request.Uid);
        }

        // False always means Active. No other status can be reached through this operation.
        var target = request.Archived ? SupplierStatus.Archived : SupplierStatus.Active;

        // A request for the status the supplier already has is still written and audited, with
        // identical before and after values.
        suppliers.Update(stored with { Status = target });

        await audit.WriteAsync(
            new AuditEvent
            {
                Action = AuditAction.PartyArchived,
                EntityType = AuditEntityType.Supplier,
                EntityUid = stored.Uid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                BeforeValue = AuditValue.FromText(stored.Status.ToString()),
                AfterValue = AuditValue.FromText(target.ToString()),
            },
            cancellationToken).ConfigureAwait(false);

        return new SupplierOutcome(SupplierVerdict.Applied, stored.Uid);
    }
}

/// <summary>
/// What an operator asked the Suppliers screen to show — the index query,
/// or a navigation to one known supplier.
/// </summary>
/// <param name="Term">
/// What was typed in the search box, taken as entered — digits,
/// separators, a name fragment, or the empty string for the
/// whole directory.
/// </param>
/// <param name="IncludeArchived">
/// Whether an archived supplier joins the listing.
/// </param>
/// <param name="Limit">
/// A bound on the rows returned. Zero or less is the caller's way of
/// saying "use the default" of 500.
/// </param>
/// <param name="SupplierUid">
/// When present, the directory is answered with exactly that one row —
/// or an empty directory if no such supplier exists — and <paramref name="Term"/>,
/// <paramref name="IncludeArchived"/> and <paramref name="Limit"/> are ignored entirely.
/// </param>
public readonly record struct SupplierDirectoryQuery(
    string Term,
    bool IncludeArchived,
    int Limit,
    Guid? SupplierUid = null);

/// <summary>
/// What the Suppliers screen renders from one query — the matching rows,
/// in the order they should be shown.
/// </summary>
/// <param name="Suppliers">
/// Every supplier the query selected. Nullable because an absent
/// projection is exactly what an empty answer means.
/// </param>
public readonly record struct SupplierDirectory(IReadOnlyList<Supplier>? Suppliers)
{
    /// <summary>The rows, with an absent projection satisfied by the empty directory.</summary>
    public IReadOnlyList<Supplier> Items => Suppliers ?? Array.Empty<Supplier>();
}

/// <summary>
/// The Suppliers screen's own reading of a typed search term — what it
/// passes the store rather than the raw characters.
/// </summary>
/// <remarks>
/// A shopkeeper who types a number the way a receipt reads — with a
/// leading zero, a country prefix or dashes — would otherwise get zero
/// rows: the separators break the run of digits the store searches for.
/// One rule, owned here, so the question the screen asks and the question
/// the data tier answers cannot drift apart.
/// </remarks>
public static class SupplierSearchTerms
{
    /// <summary>
    /// The shortest digit run the screen will turn into a pair of searches.
    /// One or two stray digits from a name fragment can never smuggle a
    /// catch-all expression past the store.
    /// </summary>
    private const int MinimumPhoneDigits = 3;

    /// <summary>The searches to run for what was typed, in order.</summary>
    /// <remarks>
    /// The typed term always leads, so a code that genuinely contains the
    /// characters the shopkeeper typed is still found and still wins any
    /// duplicate: <c>0000</c> and <c>08-19</c> both find themselves before
    /// the national form of the same number is ever consulted.
    /// </remarks>
    public static IReadOnlyList<string> For(string? term)
    {
        // A term of only spaces trims to empty and so asks for the whole directory.
        var typed = (term ?? string.Empty).Trim();
        if (typed.Length == 0)
        {
            // The store's contract: an empty term is the whole directory.
            return Array.Empty<string>();
        }

        var national = NationalDigits(typed);
        // A term that is already bare digits with no prefix, such as "3001234567", gives one
        // search rather than the same query twice.
        return national is null || national == typed
            ? new[] { typed }
            : new[] { typed, national };
    }

    /// <summary>
    /// The typed term reduced to the run of digits a supplier's telephone
    /// would have been renormalised to, with its country prefix removed — or
    /// nothing, when digits are not all there is to it.
    /// </summary>
    private static string? NationalDigits(string typed)
    {
        // Spaces, brackets, plus signs and dashes are punctuation the
        // shopkeeper types by convention rather than part of the number.
        var digits = new System.Text.StringBuilder(typed.Length);
        foreach (var character in typed)
        {
            if (char.IsAsciiDigit(character))
            {
                digits.Append(character);
            }
            else if (character is not (' ' or '(' or ')' or '+' or '-'))
            {
                // A letter, a full stop or a comma is somebody's name rather
                // than half a number.
                return null;
            }
        }

        // One national form per number. The `0092` check runs first because
        // the bare leading-`0` rule would otherwise strip only its first zero;
        // only one of the prefixes is ever removed.
        var value = digits.ToString();
        // The 0092 form is tested before the bare leading zero, so "0092 300 1234567" becomes
        // "3001234567" rather than "0923001234567". Only one prefix is ever removed.
        if (value.StartsWith("0092", StringComparison.Ordinal))
        {
            value = value[4..];
        }
        else if (value.StartsWith("92", StringComparison.Ordinal) && value.Length >= 5)
        {
            value = value[2..];
        }
        else if (value.StartsWith('0'))
        {
            value = value[1..];
        }

        // Fewer than three digits after the prefix is removed gives no second search. "+92-1"
        // reduces to "1" and is searched only as typed.
        return value.Length >= MinimumPhoneDigits ? value : null;
    }
}

/// <summary>
/// Answers, for the caller, the supplier (list) query the Data Tier
/// runs, with <see cref="SupplierStatus.Archived"/> suppliers excluded
/// unless asked. Viewing the directory needs <see cref="Permissions.SupplierView"/>.
///
/// An empty search term is the valid whole-index path and is returned
/// rather than scanned.
/// </summary>
public sealed class ViewSuppliersOperation : GuardedOperation<SupplierDirectoryQuery, SupplierDirectory>
{
    private readonly ISupplierStore suppliers;

    public ViewSuppliersOperation(
        ISupplierStore suppliers,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(audit);

        this.suppliers = suppliers;
    }

    protected override PermissionKey RequiredPermission => Permissions.SupplierView;

    /// <summary>
    /// Viewing originates nothing, so it needs no coordinator.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

    protected override Task<SupplierDirectory> ExecuteAsync(
        UserActor actor,
        SupplierDirectoryQuery request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A direct lookup ignores the term, the limit and IncludeArchived, so an archived supplier
        // is still returned here.
        if (request.SupplierUid is { } uid)
        {
            var supplier = suppliers.Find(uid);
            var items = supplier is null
                ? (IReadOnlyList<Supplier>)Array.Empty<Supplier>()
                : new[] { supplier };
            return Task.FromResult(new SupplierDirectory(items));
        }

        // Zero or a negative limit falls back to 500 rows.
        var limit = request.Limit > 0 ? request.Limit : 500;
        var searches = SupplierSearchTerms.For(request.Term);

        // An empty search list sends an empty term to the store, which its contract reads as the
        // whole index.
        if (searches.Count == 0)
        {
            // Nothing typed: the domain list verb's established empty-term path
            // — the whole index, no heuristic scan of the full supplier set.
            return Task.FromResult(new SupplierDirectory(
                suppliers.List(new SupplierQuery(string.Empty, request.IncludeArchived, limit))));
        }

        // Separate domain list verbs per search, merged into one directory:
        // the store's contract is one term per query, so a single pass cannot
        // serve a shopkeeper who typed a formatted number and expect it to
        // find the supplier.
        var rowsByUid = new Dictionary<Guid, Supplier>();
        foreach (var search in searches)
        {
            foreach (var row in suppliers.List(new SupplierQuery(search, request.IncludeArchived, limit)))
            {
                // TryAdd keeps the row from the earliest search, which is the typed term. A
                // supplier found by both searches appears once.
                rowsByUid.TryAdd(row.Uid, row);
            }
        }

        var merged = new List<Supplier>();
        // Each search is bounded by the limit on its own, so up to twice the limit can be
        // gathered. The merged set is sorted by display name under the current culture and then
        // cut back to the limit.
        merged.AddRange(rowsByUid.Values
            .OrderBy(static supplier => supplier.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Take(limit));

        return Task.FromResult(new SupplierDirectory(merged.AsReadOnly()));
    }
}
