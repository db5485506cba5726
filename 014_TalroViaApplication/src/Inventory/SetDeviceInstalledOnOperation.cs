/*
 * Records the date a serial-tracked unit was installed as the start date of each warranty cover
 * that starts from a date. ExecuteAsync first finds the serial and requires it to be sold or held.
 * It then refuses an install date later than the warranty context's today. It collects the names
 * of the covers to date, then merges the date into the unit's existing cover starts. The changed
 * facts are checked against the product's device type and the country, saved together with a
 * facts-changed device event, and audited as a before/after description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Application.Security;
using PCType = TalroVia.Core.Devices.DeviceType;

namespace TalroVia.Application.Inventory;

[EditionFeature(Feature.SerialTracking)]
public sealed class SetDeviceInstalledOnOperation : GuardedOperation<DeviceInstalledOn, DeviceInstalledOnOutcome>
{
    private readonly ISerialStore serials;
    private readonly ISerialSaleLookup sales;      // used only when the unit was sold
    private readonly IStockedProductQuery products; // the product's device type, for the facts check
    private readonly IDeviceUnitWriter units;
    private readonly Func<string> country;
    private readonly DeviceWarrantyContext warranty;

    public SetDeviceInstalledOnOperation(
        ISerialStore serials,
        ISerialSaleLookup sales,
        IStockedProductQuery products,
        IDeviceUnitWriter units,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Func<string>? country,
        BranchRoleSource branchRole,
        DeviceWarrantyContext warranty)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(serials);
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(warranty);
        this.serials = serials;
        this.sales = sales;
        this.products = products;
        this.units = units;
        // A null country source is replaced by one returning an empty string, so the facts check
        // always receives a string.
        this.country = country ?? (() => string.Empty);
        this.warranty = warranty;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventorySerialManage;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Device;

    protected override async Task<DeviceInstalledOnOutcome> ExecuteAsync(
        UserActor actor, DeviceInstalledOn request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        Serial? before = serials.Find(request.SerialUid);
        if (before is null)
            return new DeviceInstalledOnOutcome(DeviceInstalledOnVerdict.UnknownSerial);
        // A sold unit may be dated even though it is no longer held; any other state that is not
        // held is refused here.
        bool wasSold = before.State == SerialState.Sold;
        if (!wasSold && !SerialStateRules.IsHeld(before.State))
            return new DeviceInstalledOnOutcome(DeviceInstalledOnVerdict.UnitNotInstallable);

        // Only a date after today is refused, so an install dated today passes.
        DateOnly today = warranty.Today.Invoke();
        if (request.InstalledOn > today)
            return new DeviceInstalledOnOutcome(DeviceInstalledOnVerdict.DateInTheFuture);

        List<string> starting;
        if (wasSold)
        {
            // Sale facts are looked up only when the serial records a sale line; a missing line or
            // missing facts both mean no cover can be dated.
            SerialSaleFacts? sale = before.SoldSaleLineUid is Guid lineUid ? sales.FactsFor(lineUid) : null;
            if (sale is null)
                return new DeviceInstalledOnOutcome(DeviceInstalledOnVerdict.NoCoverStartsOnADate);
            // a sale cover runs from that sale, so the date sits on or after its business day
            if (request.InstalledOn < sale.BusinessDay)
                return new DeviceInstalledOnOutcome(
                    DeviceInstalledOnVerdict.DateBeforeTheSale, sale.BusinessDay);
            // For a sold unit the covers come from the warranty copies on the sale, keeping only
            // date-started ones that are neither carried nor legacy; a sale with no warranty
            // yields an empty list.
            starting = (sale.Warranty?.Covers ?? [])
                .Where(copy => copy.StartRule == WarrantyStartRule.FromDate && !copy.IsCarried && !copy.IsLegacy)
                .Select(copy => copy.Name)
                .ToList();
        }
        else
        {
            // For a held unit the lines are worked out from the product's current covers, the
            // unit's condition and facts as of today, leaving out its own lines.
            starting = DeviceWarranty.LinesForHeld(
                    warranty.CoversOf(before.ProductUid), before.Condition, before.Facts, today)
                .Where(each => each.StartRule == WarrantyStartRule.FromDate && !each.IsOwn)
                .Select(each => each.Name)
                .ToList();
        }
        if (starting.Count == 0)
            return new DeviceInstalledOnOutcome(DeviceInstalledOnVerdict.NoCoverStartsOnADate);

        // Existing starts are copied first and then overwritten, so with existing A→d1, B→d2 and
        // starting [B, C], the result is A→d1, B→new date, C→new date.
        SortedDictionary<string, DateOnly> starts = new(StringComparer.Ordinal);
        foreach ((string id, DateOnly on) in before.Facts.CoverStarts)
            starts[id] = on;
        foreach (string id in starting)
            starts[id] = request.InstalledOn;
        Serial after = before with { Facts = before.Facts with { CoverStarts = starts } };
        // When the rebuilt facts compare equal to the old ones, the operation stops before any
        // check, write or audit.
        if (after.Facts == before.Facts)
            return new DeviceInstalledOnOutcome(DeviceInstalledOnVerdict.NoChange);

        // An unknown product is checked as PCType.None; the old facts are passed so the check can
        // compare against them.
        PCType kind = products.Find(before.ProductUid)?.DeviceType ?? PCType.None;
        DeviceFactsProblem problem = after.Facts.Check(kind, country(), before.Facts);
        if (problem != DeviceFactsProblem.None)
            return new DeviceInstalledOnOutcome(DeviceInstalledOnVerdict.FactsRefused, Problem: problem);

        DeviceEventDraft note = new(DeviceEventKind.FactsChanged, string.Empty,
            DeviceEventFacts.Change(before, after));
        // Any write result other than Written is reported as UnitNotInstallable and nothing is
        // audited.
        DeviceWriteResult result = units.SaveInstalledOn(after, actor.UserUid, [note]);
        if (result != DeviceWriteResult.Written)
            return new DeviceInstalledOnOutcome(DeviceInstalledOnVerdict.UnitNotInstallable);

        // The audit is written only after a successful save, with both sides described the same
        // way as a facts update.
        await AuditAsync(actor, AuditAction.SerialFactsChanged, AuditEntityType.Device, before.Uid,
            AuditValue.FromText(UpdateDeviceFactsOperation.Describe(before)),
            AuditValue.FromText(UpdateDeviceFactsOperation.Describe(after)), cancellationToken).ConfigureAwait(false);
        return new DeviceInstalledOnOutcome(DeviceInstalledOnVerdict.Saved);
    }
}
