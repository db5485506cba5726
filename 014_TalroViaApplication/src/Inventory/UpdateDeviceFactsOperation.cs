using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The amendment of a held unit's saleable facts: selling price, minimum price,
/// battery, condition, note and the facts its device type records.
///
/// Everything here is a CORRECTION, not a sale. The unit stays received, still in
/// stock.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed class UpdateDeviceFactsOperation : GuardedOperation<DeviceFactsChange, DeviceFactsOutcome>
{
    private readonly ISerialStore serials;
    private readonly IStockedProductQuery products;
    private readonly IDeviceUnitWriter units;
    private readonly Func<string> country;
    private readonly DeviceWarrantyContext warranty;

    public UpdateDeviceFactsOperation(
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

        this.serials = serials;
        this.products = products;
        this.units = units;
        // With no country source, facts are checked against an empty country code.
        this.country = country ?? (static () => string.Empty);
        // With no warranty context, the refusing context is used, so warranty claims are refused
        // unless one is supplied.
        this.warranty = warranty ?? DeviceWarrantyContext.Refusing;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventorySerialManage;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

    protected override async Task<DeviceFactsOutcome> ExecuteAsync(
        UserActor actor,
        DeviceFactsChange request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var serial = serials.Find(request.SerialUid);
        if (serial is null)
        {
            // No unit by that uid.
            return new DeviceFactsOutcome(DeviceFactsVerdict.UnknownSerial, DeviceFactsProblem.None, null, null, null);
        }

        if (!SerialStateRules.IsHeld(serial.State))
        {
            // A sold, returned or scrapped unit is no longer stock to amend.
            return new DeviceFactsOutcome(DeviceFactsVerdict.UnitNotHeld, DeviceFactsProblem.None, null, null, null);
        }

        // The country is read once per request and passed down, so every check in one amendment
        // sees the same value.
        var (amended, refused) = Amend(serial, request, products, country(), warranty);
        if (refused is not null)
        {
            return refused.Value;
        }

        // Equality is structural on the record, so a request restating the current values produces
        // no write, no history line and no audit entry.
        if (amended == serial)
        {
            return new DeviceFactsOutcome(DeviceFactsVerdict.NoChange, DeviceFactsProblem.None, null, null, null);
        }

        // The unit's history: gathered, not written — the writer stores them
        // together with the change itself.
        //
        // A facts line only when the facts changed, and a price line only when the
        // price changed.
        var events = new List<DeviceEventDraft>();
        if (DeviceEventRules.FactsDiffer(serial, amended))
        {
            // The facts line carries the new note as its text; the price line carries none.
            events.Add(new DeviceEventDraft(DeviceEventKind.FactsChanged, amended.ConditionNote,
                DeviceEventFacts.Change(serial, amended)));
        }

        if (DeviceEventRules.PriceDiffers(serial, amended))
        {
            events.Add(new DeviceEventDraft(DeviceEventKind.PriceChanged, string.Empty,
                DeviceEventFacts.Change(serial, amended)));
        }

        // History lines go in with the same write, so a failed write leaves neither the change nor
        // its history.
        if (units.SaveFacts(amended, actor.UserUid, events) != DeviceWriteResult.Written)
        {
            // The load found it held; only a concurrent change beats it to the write.
            return new DeviceFactsOutcome(DeviceFactsVerdict.UnitNotHeld, DeviceFactsProblem.None, null, null, null);
        }

        // Auditing comes only after a successful write, so a refused or lost write never appears
        // as an update in the trail.
        await AuditAsync(
                actor,
                AuditAction.SerialFactsChanged,
                AuditEntityType.Serial,
                serial.Uid,
                AuditValue.FromText(Describe(serial)),
                AuditValue.FromText(Describe(amended)),
                cancellationToken,
                reason: amended.ConditionNote)
            .ConfigureAwait(false);

        return new DeviceFactsOutcome(DeviceFactsVerdict.Saved, DeviceFactsProblem.None, null, null, null);
    }

    /// <summary>
    /// The unit with the request applied, or the verdict refusing that.
    ///
    /// The range checks are the ones the receiving path makes, so a number written
    /// now is judged the way it was judged then.
    /// </summary>
    internal static (Serial? Amended, DeviceFactsOutcome? Refusal) Amend(
        Serial before,
        DeviceFactsChange request,
        IStockedProductQuery products,
        string country,
        DeviceWarrantyContext warranty)
    {
        // A note is one line however it arrived.
        var note = (request.ConditionNote ?? string.Empty).Trim();

        // An undefined condition is refused before anything else.
        if (request.Condition is { } given && !Enum.IsDefined(given))
        {
            return (null, new DeviceFactsOutcome(DeviceFactsVerdict.ConditionInvalid, DeviceFactsProblem.None, null, null, null));
        }

        // A negative minimum price is refused on its own: the comparison with the
        // selling price below would not catch it.
        if (request.MinPrice is { } floor && floor.ScaledUnits < 0L)
        {
            return (null, new DeviceFactsOutcome(DeviceFactsVerdict.MinPriceNegative, DeviceFactsProblem.None, null, null, null));
        }

        // ONE reason per refusal, for a clerk — the same check the receiving path
        // makes.
        var rangeProblem = SerialDetails.Check(
            request.SellingPrice, request.BatteryHealthPercent, request.BatteryCycleCount, note);
        DeviceFactsVerdict? rangeVerdict = rangeProblem switch
        {
            SerialDetailsProblem.NegativePrice => DeviceFactsVerdict.PriceNegative,
            SerialDetailsProblem.BatteryHealthOutOfRange => DeviceFactsVerdict.BatteryOutOfRange,
            SerialDetailsProblem.NegativeCycleCount => DeviceFactsVerdict.CyclesNegative,
            SerialDetailsProblem.NoteTooLong => DeviceFactsVerdict.NoteTooLong,
            _ => null,
        };
        if (rangeVerdict is { } verdictForRange)
        {
            return (null, new DeviceFactsOutcome(verdictForRange, DeviceFactsProblem.None, null, null, null));
        }

        // ...and selling below the floor is refused, both being amounts this single
        // request carried.
        if (request.SellingPrice is { } selling && request.MinPrice is { } minimum
            && minimum.ScaledUnits > selling.ScaledUnits)
        {
            return (null, new DeviceFactsOutcome(DeviceFactsVerdict.MinPriceAbovePrice, DeviceFactsProblem.None, null, null, null));
        }

        // A changed battery reading the unit's device type does not record is
        // refused.
        var deviceType = products.Find(before.ProductUid)?.DeviceType ?? DeviceType.None;
        var kindOfDevice = DeviceTypes.For(deviceType);
        // A battery reading equal to the stored one passes even when the type does not record it,
        // so a unit received with a reading can still be resubmitted unchanged.
        if ((request.BatteryHealthPercent is not null
                && request.BatteryHealthPercent != before.BatteryHealthPercent
                && !kindOfDevice.Asks(DeviceFactKey.BatteryHealth))
            || (request.BatteryCycleCount is not null
                && request.BatteryCycleCount != before.BatteryCycleCount
                && !kindOfDevice.Asks(DeviceFactKey.BatteryCycles)))
        {
            return (null, new DeviceFactsOutcome(DeviceFactsVerdict.FactNotForType, DeviceFactsProblem.None, null, null, null));
        }

        var facts = request.Facts ?? DeviceFacts.Empty;
        // The type rules see the previous facts as well, so a fact can be judged against what the
        // unit already recorded, not only against what was sent.
        var factProblem = facts.Check(deviceType, country, before.Facts);
        if (factProblem is not DeviceFactsProblem.None)
        {
            return (null, new DeviceFactsOutcome(DeviceFactsVerdict.FactNotForType, factProblem, null, null, null));
        }

        // The warranty the amended unit would claim is judged against the
        // product's device cover; a refusal carries the cover it was judged by.
        var judged = warranty.Judge(before.ProductUid, request.Condition, facts, before.Facts);
        if (judged.Problem is not DeviceWarrantyProblem.None)
        {
            var verdict = judged.Problem switch
            {
                DeviceWarrantyProblem.NotUsed => DeviceFactsVerdict.WarrantyNotUsed,
                DeviceWarrantyProblem.NotANewDeviceCover => DeviceFactsVerdict.WarrantyNotANewDeviceCover,
                DeviceWarrantyProblem.AlreadyEnded => DeviceFactsVerdict.WarrantyAlreadyEnded,
                _ => DeviceFactsVerdict.WarrantyBeyondLength,
            };
            return (null, new DeviceFactsOutcome(verdict, DeviceFactsProblem.None, judged.Cover, judged.LatestEnd, judged.CoverName));
        }

        // Every amendable field is replaced outright, so a field the request leaves null is
        // cleared on the unit rather than kept; a request must carry the full set of values it
        // wants the unit to hold.
        var amended = before with
        {
            Condition = request.Condition,
            SellingPrice = request.SellingPrice,
            MinPrice = request.MinPrice,
            BatteryHealthPercent = request.BatteryHealthPercent,
            BatteryCycleCount = request.BatteryCycleCount,
            ConditionNote = note,
            Facts = request.Facts ?? DeviceFacts.Empty,
        };
        return (amended, null);
    }

    /// <summary>What the audit trail shows of the unit, before and after.</summary>
    internal static string Describe(Serial serial) =>
        FormattableString.Invariant($"no={serial.SerialNo};condition={(serial.Condition is { } c ? (int?)c : null)};price={serial.SellingPrice?.ScaledUnits};min_price={serial.MinPrice?.ScaledUnits};battery={serial.BatteryHealthPercent};cycles={serial.BatteryCycleCount};note_chars={serial.ConditionNote.Length};facts={serial.Facts.ToJson()}");
}
