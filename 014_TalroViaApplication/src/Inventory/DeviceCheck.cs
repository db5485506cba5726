using TalroVia.Core;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Tax;
using TalroVia.Application.Security;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One product line's unit state at receipt, with the condition and the mean to buy the unit
/// (intake): new goods enter <c>Serial.New</c> as new sealed, with
/// no cost; a refurbished or demo good carries its condition and, for the mean to buy it, its cost
/// or margin in a kind; a resold one (<paramref name="ReadmitSerialUid"/>) carries no
/// condition but re-enters by a previously sold unit's account; a used one carries a condition only
/// (its cost enters the stock valuation the later time).
/// A carried device's facts enter with it, so its electronic fiscal fault report can name them;
/// <see langword="null"/> for a non-device line.
/// </summary>
/// <param name="Facts">the device's three-part account, <see langword="null"/> for a non-device line.</param>
/// <param name="ReadmitSerialUid">
/// The identity of the unit the device is being <em>re-received</em> under:
/// a device sold back in an open session, received back wearing the <em>same</em> physical
/// serial. The row's own <paramref name="Codes"/> are the verbatim new receipt codes; put-away VERIFIES
/// one of them is the SAME physical unit and transfers that unit's identity, preconditions and margin
/// account to this receipt by the sale-return mechanic, so the receipt re-keys the refund
/// rather than adding stock. The audited flag of the source wizard's fiscal-return mode. <see langword="null"/>
/// for a new or refurbished device, or a device received as itself.
/// </param>
[EditionFeature(Feature.Inventory)]
public sealed record DeviceIntakeRow(
    Guid ProductUid,
    IReadOnlyList<DeviceCode> Codes,
    DeviceCondition? Condition = null,
    Core.Monetary.Money? SellingPrice = null,
    Core.Monetary.Money? MinPrice = null,
    Core.Monetary.Money? Cost = null,
    int? BatteryHealthPercent = null,
    int? BatteryCycleCount = null,
    string ConditionNote = "",
    DeviceFacts? Facts = null,
    Guid? ReadmitSerialUid = null)
{
    /// <summary>Whether the row brings the device's account with it, so a device coming back can
    /// go straight onto the shelf rather than wait to be checked.</summary>
    public bool CarriesItsFacts => Facts is not null;
}

/// <summary>
/// The verdict on one serial line of a device check (a five-column table).
/// </summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct SerialLineResult(
    int Index,
    SerialLineVerdict Verdict,
    Guid SerialUid,
    string Code = "",
    Guid ConflictUid = default,
    Guid OtherConflictUid = default);

/// <summary>
/// A device operation's verdict and, where checking was what <em>judged</em> it, the facts reasons
/// it refused — what the warranty check's prove step turns into a rejected usage. A check's mutation writes
/// the audit record itself and commits, while a guarded operation's writes nothing, so <see cref="Facts"/>
/// is how the caller tells the two apart and knows whether a record needs writing.
/// </summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct DeviceCheckOutcome(
    DeviceCheckVerdict Verdict,
    DeviceFactsOutcome Facts = default);

/// <summary>
/// Device verification: every line checked must carry its selling price,
/// the table is validated whole — every line's code, every cross-conflict — before ANY unit is
/// moved, and a refused table moves nothing (no partial move). A Blocked unit appears only on
/// cross-conflict lines (two units asserting the same code with different verdicts), and those lines
/// are rejected as a whole.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed class CheckDeviceOperation :
    GuardedOperation<DeviceFactsChange, DeviceCheckOutcome>
{
    private readonly ISerialStore _serials;
    private readonly IStockedProductQuery _products;
    private readonly IDeviceUnitWriter _units;
    private readonly Func<string> _country;
    private readonly DeviceWarrantyContext _warranty;

    /// <summary>
    /// Builds a check with its port graph. <paramref name="country"/> is the register's country
    /// (the validation context the warranty check's violations read the place in); the default is
    /// the empty place. <paramref name="warranty"/> is the warranty check's port
    /// (default: refusing). <paramref name="audit"/> is the one writer that
    /// records this check's own gate-row refusals (a verb whose mutation writes the audit record
    /// itself).
    /// </summary>
    public CheckDeviceOperation(
        ISerialStore serials,
        IStockedProductQuery products,
        IDeviceUnitWriter units,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Func<string>? country = null,
        BranchRoleSource? branchRole = null,
        DeviceWarrantyContext? warranty = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(serials);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(units);
        _serials = serials;
        _products = products;
        _units = units;
        _country = country ?? (static () => string.Empty);
        _warranty = warranty ?? DeviceWarrantyContext.Refusing;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventorySerialManage;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

    /// <inheritdoc/>
    protected override async Task<DeviceCheckOutcome> ExecuteAsync(
        UserActor actor, DeviceFactsChange request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // Only a unit found by this store can be checked; an unknown uid ends here before any
        // state, price or facts are read, and nothing is written or audited.
        var unit = _serials.Find(request.SerialUid);
        if (unit is null)
        {
            // An unknown serial is no device of THIS branch to check: a refusal to enter.
            return new DeviceCheckOutcome(DeviceCheckVerdict.UnknownSerial);
        }

        // Only a unit still in ToCheck may be verified; a unit already for sale or in any other
        // state is refused without amending its facts, so a repeated check changes nothing.
        if (unit.State != SerialState.ToCheck)
        {
            return new DeviceCheckOutcome(DeviceCheckVerdict.NotToCheck);
        }

        // A facts change on a to-check unit amends its account exactly as a change on a stocked
        // unit does: the facts prove admits the amend — and stamps the correction
        // number a re-stamp's ordinals count from — before the verdict is judged (an amend's
        // mutation rolls back when the verdict refuses, so no correction number leaks).
        if (request.SellingPrice is not { ScaledUnits: > 0 })
        {
            // A missing price and a zero or negative one are refused alike: the pattern admits
            // only a price whose ScaledUnits is above zero, and the refusal comes before the
            // amend, so a priceless request never reaches the facts check.
            return new DeviceCheckOutcome(DeviceCheckVerdict.PriceRequired);
        }

        // The amend runs with the register's country as read at this moment; the default supplier
        // yields the empty string, and the warranty port defaults to the refusing context.
        var amended = UpdateDeviceFactsOperation.Amend(
            unit, request, _products, _country.Invoke(), _warranty);
        // A non-null refusal means the facts were rejected; the edited unit is then ignored and
        // the refusal's value travels back in the outcome so the caller can tell a facts refusal
        // from a gate refusal.
        var (edited, refusal) = amended;
        if (refusal is not null)
        {
            return new DeviceCheckOutcome(DeviceCheckVerdict.FactsRefused, refusal.Value);
        }

        // The amended account (the request's verbatim identity codes) goes with the verdict,
        // carrying the check's note — same device event, its facts account feeding the warranty check and
        // stamping the check-in's correction number.
        var checkedUnit = edited with { State = SerialState.InStock };
        var handled = _units.Check(
            checkedUnit,
            actor.UserUid,
            [new DeviceEventDraft(
                Kind: DeviceEventKind.Checked,
                Note: checkedUnit.ConditionNote,
                FactsJson: DeviceEventFacts.Change(unit, checkedUnit))]);
        // Any result other than Written is reported as NotToCheck, the same verdict as a unit that
        // had left ToCheck, and no audit entry is written for a unit that was not moved.
        if (handled != DeviceWriteResult.Written)
        {
            return new DeviceCheckOutcome(DeviceCheckVerdict.NotToCheck);
        }

        // The audit runs only after the writer has reported Written, so every audit entry from
        // this path matches a stored check-in; its before and after values are the unit as found
        // and the unit as written.
        await AuditAsync(
            actor,
            AuditAction.SerialChecked,
            AuditEntityType.Serial,
            unit.Uid,
            AuditValue.FromText(Describe(unit)),
            AuditValue.FromText(Describe(checkedUnit)),
            cancellationToken,
            reason: checkedUnit.ConditionNote).ConfigureAwait(false);
        return new DeviceCheckOutcome(DeviceCheckVerdict.Checked);
    }

    /// <summary>
    /// Renders one unit's account as the audit record's value: the lifecycle state in the
    /// descriptor's <c>key=value;</c> shape followed by the account's own audit lines, so the
    /// refused <see cref="AuditEntityType.Serial"/> gate row a guarded-refusal test reads carries a
    /// device-event intent's own fault even after the device event was discarded with its snapshot.
    /// </summary>
    private static string Describe(Serial unit) =>
        FormattableString.Invariant($"state={(int)unit.State};")
        + UpdateDeviceFactsOperation.Describe(unit);
}
