using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Create or edit a unit of measure. Requires the product-edit permission.
///
/// **The edit is permissive on appearance.** Name and abbreviation may
/// change freely.
///
/// **It is strict on identity and dimension.** Code cannot change at all —
/// the durable identity of a unit. The class (weight/volume/count/custom) and
/// the decimal places CAN change, but only while the unit is not a shipped
/// one and no product uses it. The in-use refusal carries the count of
/// products that use the unit.
/// </summary>
public sealed class SaveUnitOperation
    : GuardedOperation<UnitEdit, UnitOutcome>
{
    private readonly IUnitStore units;
    private readonly IIdGenerator ids;

    internal SaveUnitOperation(
        IUnitStore units,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.units = units;
        this.ids = ids;
    }

    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    // Refused against a locked terminal.
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Unit;

    protected override async Task<UnitOutcome> ExecuteAsync(
        UserActor actor, UnitEdit request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        string name = (request.Name ?? string.Empty).Trim();
        if (name.Length == 0)
            return new UnitOutcome(UnitVerdict.NameRequired, request.Uid, string.Empty, 0);

        // Decimal places must lie in 0 to 6 inclusive; a value of 7 or -1 is refused before any
        // store access.
        if (request.DecimalPlaces is < 0 or > 6)
            return new UnitOutcome(
                UnitVerdict.DecimalPlacesOutOfRange, request.Uid, string.Empty, 0);

        // Enum.IsDefined rejects a cast integer that names no class, so an out-of-range value
        // never reaches the store.
        if (!Enum.IsDefined(request.Class))
            return new UnitOutcome(UnitVerdict.ClassInvalid, request.Uid, string.Empty, 0);

        IReadOnlyList<UnitDefinition> all = this.units.List();
        // An empty Uid means create; any other Uid must match an existing unit, or the request is
        // refused as Unknown rather than creating a new unit.
        UnitDefinition? existing = request.Uid == Guid.Empty
            ? null
            : all.FirstOrDefault(unit => unit.Uid == request.Uid);

        if (request.Uid != Guid.Empty && existing is null)
            return new UnitOutcome(UnitVerdict.Unknown, request.Uid, string.Empty, 0);

        return existing is null
            ? await this.CreateAsync(actor, request, name, all, cancellationToken).ConfigureAwait(false)
            : await this.EditAsync(actor, request, name, existing, cancellationToken).ConfigureAwait(false);
    }

    private async Task<UnitOutcome> CreateAsync(
        UserActor actor, UnitEdit request, string name,
        IReadOnlyList<UnitDefinition> all, CancellationToken cancellationToken)
    {
        // A blank code after normalising falls back to one derived from the name, so a create
        // never needs an explicit code.
        string code = UnitRules.NormaliseCode(request.Code);
        if (code.Length == 0)
            code = UnitRules.DeriveCode(name);

        if (!UnitRules.IsValidCode(code))
            return new UnitOutcome(UnitVerdict.CodeInvalid, Guid.Empty, code, 0);

        // The duplicate check ignores case, so "KG" and "kg" cannot both exist, even though edits
        // compare codes exactly.
        if (all.Any(other => string.Equals(other.Code, code, StringComparison.OrdinalIgnoreCase)))
            return new UnitOutcome(UnitVerdict.DuplicateCode, Guid.Empty, code, 0);

        string abbreviation = (request.Abbreviation ?? string.Empty).Trim();
        // A new unit is always simple and custom-made: it is its own base with factor 1 and has no
        // Urdu name.
        UnitDefinition created = new(
            Uid: this.ids.NewId(),
            Code: code,
            Name: name,
            NameUrdu: string.Empty,
            Abbreviation: abbreviation.Length == 0 ? code : abbreviation,
            DecimalPlaces: request.DecimalPlaces,
            IsWeight: request.Class == UnitClass.Measurable,
            BaseCode: code,
            FactorToBase: 1,
            Class: request.Class);

        this.units.Add(created);

        // A create is audited with an absent before-value, which separates it from an edit in the
        // trail.
        await this.AuditAsync(
            actor,
            AuditAction.UnitChanged,
            AuditEntityType.Unit,
            created.Uid,
            AuditValue.Absent,
            AuditValue.FromText(UnitRules.Describe(created)),
            cancellationToken).ConfigureAwait(false);

        return new UnitOutcome(UnitVerdict.Applied, created.Uid, created.Code, 0);
    }

    private async Task<UnitOutcome> EditAsync(
        UserActor actor, UnitEdit request, string name,
        UnitDefinition before, CancellationToken cancellationToken)
    {
        string code = UnitRules.NormaliseCode(request.Code);
        // An empty code means "leave as is"; only a different non-empty code is refused, compared
        // exactly after normalising.
        if (code.Length > 0
            && !string.Equals(code, before.Code, StringComparison.Ordinal))
            return new UnitOutcome(UnitVerdict.CodeLocked, before.Uid, before.Code, 0);

        // A change of class or of decimal places is a dimension change.
        // Renaming or a new abbreviation is not.
        bool dimensionChanged =
            request.Class != before.Class || request.DecimalPlaces != before.DecimalPlaces;

        if (dimensionChanged)
        {
            // A shipped unit's dimension is fixed.
            if (UnitRules.IsShipped(before))
                return new UnitOutcome(UnitVerdict.ShippedLocked, before.Uid, before.Code, 0);

            // The product count is only looked up when the dimension changes, so renames never pay
            // for it.
            int using_ = this.units.CountProductsUsing(before.Code);
            // The refusal carries the count, for example 12 when twelve products still use the
            // unit.
            if (using_ > 0)
                return new UnitOutcome(UnitVerdict.InUseLocked, before.Uid, before.Code, using_);
        }

        string abbreviation = (request.Abbreviation ?? string.Empty).Trim();
        UnitDefinition saved = before with
        {
            Name = name,
            Abbreviation = abbreviation.Length == 0 ? before.Code : abbreviation,
            DecimalPlaces = request.DecimalPlaces,
            Class = request.Class,
        };

        // Record equality compares every field, so a save that leaves everything as it was writes
        // nothing and leaves no audit entry.
        if (saved == before)
            return new UnitOutcome(UnitVerdict.NoChange, before.Uid, before.Code, 0);

        this.units.Update(saved);

        await this.AuditAsync(
            actor,
            AuditAction.UnitChanged,
            AuditEntityType.Unit,
            saved.Uid,
            AuditValue.FromText(UnitRules.Describe(before)),
            AuditValue.FromText(UnitRules.Describe(saved)),
            cancellationToken).ConfigureAwait(false);

        return new UnitOutcome(UnitVerdict.Applied, saved.Uid, saved.Code, 0);
    }
}
