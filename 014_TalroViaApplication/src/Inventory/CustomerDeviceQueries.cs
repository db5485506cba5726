using System;
using System.Collections.Generic;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Which sales a customer-devices query asks about.
/// </summary>
/// <param name="Sales">Sales made to a customer count.</param>
/// <param name="Returns">Customer returns count.</param>
/// <param name="OnlyMadeBy">When present, only sales this member made count.</param>
[EditionFeature(Feature.SerialisedInventory)]
public sealed record CustomerDeviceSalesScope(bool Sales, bool Returns, Guid? OnlyMadeBy);

/// <summary>What one serial has to say about its connection to the customer the list was asked for.</summary>
[EditionFeature(Feature.SerialisedInventory)]
public sealed record CustomerDeviceRow(Guid SerialUid, string Product, string Code, CustomerDeviceDirection Direction,
 DateOnly Day, Guid DocumentUid, string DocumentNumber, Money? Amount, bool Voided, bool TradeIn);

/// <summary>One page of customer-device matches, with the total number of matches.</summary>
[EditionFeature(Feature.SerialisedInventory)]
public sealed record CustomerDevicesPage(IReadOnlyList<CustomerDeviceRow> Rows, int TotalMatches, bool SalesNarrowed = false)
{
 /// <summary>Nothing matched.</summary>
 public static CustomerDevicesPage Empty { get; } = new(Array.Empty<CustomerDeviceRow>(), 0, false);
}

/// <summary>
/// The gate over the customer-devices reads: <c>inventory.view</c>, refused while locked.
/// </summary>
[EditionFeature(Feature.SerialisedInventory)]
public sealed class ViewCustomerDevicesOperation : GuardedOperation<CustomerDevicesQuery, CustomerDevicesPage>
{
 /// <summary>
 /// The gate keeps this reference for the customer-devices reads.
 /// </summary>
 private readonly ICustomerDeviceReads reads;

 /// <summary>A guard over the given customer-devices reads.</summary>
 public ViewCustomerDevicesOperation(ICustomerDeviceReads reads, IAuditWriter audit, Guid branchUid,
  Func<Guid?> registerUid) : base(audit, branchUid, registerUid)
 {
  // Null reads are refused here, at construction, so a missing dependency fails when the gate is
  // built rather than on the first query.
  ArgumentNullException.ThrowIfNull(reads);
  this.reads = reads;
 }

 /// <inheritdoc/>
 protected override PermissionKey RequiredPermission => Permissions.InventoryView;

 /// <summary>
 /// OriginationClass.None: viewing the list originates nothing.
 /// </summary>
 protected override OriginationClass Originates => OriginationClass.None;
 /// <summary>
 /// The device list is withheld while the register is locked, even from a member who holds
 /// inventory.view.
 /// </summary>
 protected override bool BlockedWhileLocked => true;
 /// <summary>
 /// A refused attempt is audited against the serial-device entity type, so refusals of this read
 /// are recorded with the other serial-device entries.
 /// </summary>
 protected override AuditEntityType RefusedEntityType => AuditEntityType.Serial;

 /// <summary>
 /// Reads one page. Cost figures only for a holder of product.view_cost; the sale and return legs
 /// only for one who may see sales, and narrowed to the member's own documents without
 /// sales.view_all, as the sales and returns lists are.
 /// </summary>
 protected override Task<CustomerDevicesPage> ExecuteAsync(UserActor actor, CustomerDevicesQuery request,
  CancellationToken cancellationToken)
 {
  ArgumentNullException.ThrowIfNull(actor);
  ArgumentNullException.ThrowIfNull(request);
  bool seesAll = actor.Permissions.Has(SaleHistoryQuery.ViewAll);
  bool seesSales = seesAll || actor.Permissions.Has(Permissions.SalesViewOwn);
  var scope = new CustomerDeviceSalesScope(
   Sales: seesSales,
   Returns: seesSales && actor.Permissions.Has(Permissions.OrderView),
   OnlyMadeBy: seesAll ? null : actor.UserUid);
  CustomerDevicesPage page = reads.Page(request, actor.Permissions.Has(Permissions.ProductViewCost), scope);
  return Task.FromResult(page with { SalesNarrowed = !seesAll });
 }
}
