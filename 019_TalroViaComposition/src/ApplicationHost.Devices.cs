using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;
using ApplicationSettings = TalroVia.Application.Settings;
using ApplicationSecurity = TalroVia.Application.Security;
using ApplicationInventory = TalroVia.Application.Inventory;
using ApplicationParties = TalroVia.Application.Parties;
using ApplicationCustomers = TalroVia.Application.Customers;
using ApplicationProcurement = TalroVia.Application.Procurement;
using TalroVia.Presentation.DeviceCapture;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Composition;

/// <summary>
/// The host's ties to the device flows: what one devices pass wrote, the adapter the device buying screens
/// work through, and the lookup of device codes already known.
/// </summary>
public sealed partial class ApplicationHost
{
    /// <summary>What one devices pass wrote (received, sold, bought back, written off), what it skipped and why it failed.</summary>
    private readonly partial record struct DevDevicesPass
    {
        public int Sold { get; init; } = Sold;

        public int BoughtBack { get; init; } = BoughtBack;

        public int WrittenOff { get; init; } = WrittenOff;

        public string Skipped { get; init; } = Skipped;

        public string Failure { get; init; } = Failure ?? string.Empty;

        /// <summary>A pass that wrote nothing.</summary>
        internal static DevDevicesPass None => new(0, 0, 0, 0, string.Empty, string.Empty);

        /// <summary>Whether the pass wrote anything at all.</summary>
        internal bool Wrote => Received > 0 || Sold > 0 || BoughtBack > 0 || WrittenOff > 0;
    }

    /// <summary>
    /// The app's adapter into the device buying flow: the sellers to choose from, the payment methods and accounts,
    /// the customer editors, the supplier's open orders, the seller resolution, the devices judgement, and the
    /// recording of the purchase itself.
    /// </summary>
    [EditionFeature(Feature.Devices)]
    private sealed class DeviceBuying : IDeviceBuying
    {
        private const int SupplierBound = 500;
        private ApplicationHost host;
        // Bounds the order look-up to the supplier's most recent unfinished orders.
        private const int OrderBound = 50;
        /// <summary>Captures the host's services for the flow's term.</summary>
        public DeviceBuying(ApplicationHost host) => this.host = host;

        /// <summary>Whether buying from customers is on (the setting, only for a person who may offer customers),
        /// and the sellers to choose from, asked with the session user's permissions when there is a session.</summary>
        public DeviceSellers Sellers(bool personMayOfferCustomers)
        {
            // Buying from customers needs both the caller's say-so and the effective setting for
            // this branch and register; either one off keeps it off.
            bool fromCustomers = personMayOfferCustomers
                && host.Settings.Effective(ApplicationSettings.SettingsCatalog.BuyFromCustomers, new ApplicationSettings.SettingScopeContext(
                    host.BranchUid, host.RegisterUid, null)).Value;
            var userUid = host.Permissions.UserUid;
            // Without a session user there are no permissions, and the seller list is asked with
            // none.
            var permissions = userUid is null ? null : host.Permissions.BeginActionAs().Permissions;
            // The list of sellers is capped at SupplierBound, 500 choices.
            return new DeviceSellers(fromCustomers, host.PartyLinks.Sellers.Choices(fromCustomers, SupplierBound, permissions));
        }

        /// <summary>The active cash and bank payment methods (and cheque) in display order, and the branch's accounts.</summary>
        public DeviceBuyingPayment Payment()
        {
            // Archived methods are always left out; cheque is kept even when not selectable, and
            // only cash or bank methods are offered.
            var methods = host.PaymentMethods.List()
                .Where(method => !method.IsArchived
                    && method.BehaviourClass is PaymentBehaviourClass.CashPayment or PaymentBehaviourClass.BankPayment
                    && (method.IsSelectable || method.Code == "cheque"))
                .OrderBy(method => method.DisplayOrder)
                .Select(method => new DeviceBuyingMethod(
                    host.PaymentMethodNaming.NameOf(method),
                    method.AccountCode,
                    method.BehaviourClass == PaymentBehaviourClass.CashPayment,
                    method.Code == "cheque"))
                .ToList();
            // The false argument is passed to the account listing as given.
            return new DeviceBuyingPayment(methods, host.Accounts.ListOf(host.BranchUid, false).Select(account =>
                new DeviceBuyingAccount(account.Uid, account.Name, account.Code, account.Kind == AccountKind.Cash)).ToList());
        }

        /// <summary>The new-customer editor.</summary>
        public ApplicationCustomers.CreateCustomerOperation NewCustomer => host.CustomerAdmin.Create;

        /// <summary>The customer editor.</summary>
        public ApplicationCustomers.EditCustomerOperation EditCustomer => host.CustomerAdmin.Edit;

        /// <summary>The chosen seller's record for the edit flow, asked with the session user's permissions, or
        /// nothing with no session.</summary>
        public ApplicationCustomers.CustomerEdit? CustomerForEdit(Guid customerUid)
            => host.Permissions.UserUid is null ? null
                : host.PartyLinks.Sellers.RecordForEdit(customerUid, host.Permissions.BeginActionAs().Permissions);

        /// <summary>The supplier's recent pending or partly received orders that still await at least one unit of a
        /// serial-tracked product, each with those lines. Empty without a supplier or when a look-up is refused.</summary>
        public async Task<IReadOnlyList<DeviceOrderChoice>> OpenOrdersAsync(
            ApplicationSecurity.UserActor actor, Guid supplierUid, CancellationToken cancellationToken)
        {
            // An empty supplier id means no supplier is chosen, so no orders are asked for.
            if (supplierUid == Guid.Empty) return [];
            var listing = await host.Purchasing.Orders.InvokeAsync(actor, new ApplicationProcurement.PurchaseOrderQuery
            {
                Today = host.BusinessDayNow(),
                SupplierUid = supplierUid,
                Statuses = [PurchaseOrderStatus.Sent, PurchaseOrderStatus.PartReceived],
                Limit = OrderBound,
            }, cancellationToken).ConfigureAwait(false);
            // A refused listing or one with no result gives an empty list, the same as a supplier
            // with no open orders.
            if (listing.Verdict != ApplicationSecurity.GuardVerdict.Executed || listing.Result is not { } page) return [];
            var found = new List<DeviceOrderChoice>();
            // Whether a product is serial-tracked is asked once per product, not once per line.
            var tracked = new Dictionary<Guid, bool>();
            foreach (var order in page.Items)
            {
                // Each order is read one at a time after the listing, so a list of up to 50 orders
                // makes up to 50 further reads.
                var reading = await host.Purchasing.Order.InvokeAsync(
                    actor, new ApplicationProcurement.PurchaseOrderReference(order.OrderUid), cancellationToken).ConfigureAwait(false);
                // An order whose reading is refused is skipped rather than failing the whole list.
                if (reading.Verdict != ApplicationSecurity.GuardVerdict.Executed || reading.Result is not { } detail) continue;
                var lines = detail.Lines
                    .Where(line => line.StillToCome.ToDecimal() >= 1m
                        && (tracked.TryGetValue(line.ProductUid, out var onTag) ? onTag
                            : tracked[line.ProductUid] = host.StockedProducts.Find(line.ProductUid) is { SerialTracked: true }))
                    .Select(line => new DeviceOrderLine(line.LineUid, line.ProductUid, line.ProductName,
                        (int)Math.Floor(line.StillToCome.ToDecimal()), line.UnitCost))
                    .ToArray();
                if (lines.Length > 0) found.Add(new DeviceOrderChoice(detail.OrderUid, detail.DocumentNumber, detail.OrderDate, lines));
            }
            return found;
        }

        /// <summary>Resolves the chosen seller (<see cref="ApplicationParties.SellerLinkService"/>) as the given actor.</summary>
        public Task<ApplicationParties.SellerResolution> ResolveSellerAsync(
            ApplicationSecurity.UserActor actor, ApplicationParties.SellerChoice choice, string cnic, string address, CancellationToken cancellationToken)
            => host.PartyLinks.Sellers.ResolveAsync(actor, choice, cnic, address, cancellationToken);

        /// <summary>Screens the devices being bought before the save: an unknown product is refused; nothing comes back
        /// without a planner, without devices or when every code is good; otherwise a refusal asking for confirmation
        /// names each finding by its line and unit.</summary>
        public Task<PurchaseOutcome?> JudgeDevicesAsync(
            IReadOnlyList<DeviceBuyLine> lines, Guid locationUid, bool fromCustomer, CancellationToken cancellationToken)
        {
            // The planner is built from the host's id source and may be null, in which case no
            // screening happens.
            var planner = host.PurchaseDevicePlanner(host.Ids);
            var rows = new List<ApplicationInventory.DeviceIntakeRow>();
            var origin = new List<(int Line, int Unit)>();
            var stocked = new Dictionary<Guid, ApplicationInventory.StockedProduct>();
            // Position is the line's index in the request, so findings point back at the caller's
            // own line and unit numbering.
            foreach (var (line, position) in lines.Select((line, position) => (line, position)))
            {
                // The first unknown product refuses the whole screen, before any row is judged, so
                // later lines are never looked at.
                if (host.StockedProducts.Find(line.ProductUid) is not { } product)
                    return Task.FromResult<PurchaseOutcome?>(PurchaseOutcome.Refused(PurchaseVerdict.UnknownProduct, host.BaseCurrency));
                stocked[line.ProductUid] = product;
                foreach (var (unit, each) in line.Devices.Select((unit, each) => (unit, each)))
                {
                    rows.Add(new ApplicationInventory.DeviceIntakeRow(
                        line.ProductUid, unit.Codes, unit.Condition, unit.SellingPrice, unit.MinPrice, line.UnitCost,
                        unit.BatteryHealthPercent, unit.BatteryCycleCount, unit.ConditionNote, unit.Facts, unit.ReadmitSerialUid));
                    origin.Add((position, each));
                }
            }
            // With no planner the screen cannot judge codes, so the save goes ahead unscreened;
            // with no devices there is nothing to judge.
            if (planner is null || rows.Count == 0) return Task.FromResult<PurchaseOutcome?>(null);
            // The two nulls are passed to the planner as given; the stocked map lets it see each
            // product without a second lookup.
            var pass = planner.Plan(locationUid, null, null, rows, stocked, fromCustomer);
            // When every code is good nothing comes back, and the caller goes on to save.
            if (pass.IsGood) return Task.FromResult<PurchaseOutcome?>(null);
            // Findings ride on a refusal that asks for confirmation, so the caller must confirm
            // before saving.
            var ask = PurchaseOutcome.Refused(PurchaseVerdict.DevicesRefused, host.BaseCurrency);
            // Each result is matched back to its row by position, so the planner must return one
            // result per row in row order; origin was filled in the same order as rows.
            ask = ask with { DeviceFindings = pass.Results
                .Select((each, position) => (Result: each, At: origin[position]))
                .Where(each => each.Result.Verdict != ApplicationInventory.SerialLineVerdict.Ok)
                .Select(each => new DeviceFinding(
                    each.At.Line, each.At.Unit, (int)each.Result.Verdict, each.Result.Code, each.Result.ConflictUid, each.Result.OtherConflictUid)).ToList() };
            return Task.FromResult<PurchaseOutcome?>(ask);
        }

        /// <summary>Records the purchase as the given actor: one purchase line per product line, counted by its devices,
        /// with each line's device units and linked order line. An unknown product is refused.</summary>
        public async Task<DeviceBuyResult> BuyAsync(
            ApplicationSecurity.UserActor actor, DeviceBuy buy, CancellationToken cancellationToken)
        {
            var lines = new List<PurchaseLine>(buy.Lines.Count);
            var units = new List<IReadOnlyList<DeviceUnitEntry>>(buy.Lines.Count);
            var counts = new List<Guid?>(buy.Lines.Count);
            // No extra charge is captured on the lines or the purchase, so a zero amount stands for it.
            var noValue = Money.Zero(host.BaseCurrency);
            foreach (var line in buy.Lines)
            {
                // An unknown product refuses the whole purchase before anything is recorded; the
                // verdict stays Allowed because the guard let the action through and the refusal
                // is in the outcome.
                if (host.StockedProducts.Find(line.ProductUid) is not { } product)
                    return new DeviceBuyResult(ApplicationSecurity.GuardVerdict.Executed,
                        PurchaseOutcome.Refused(PurchaseVerdict.UnknownProduct, host.BaseCurrency));
                // The quantity is the number of device units on the line, in the product's base
                // unit, so three devices make a quantity of 3.
                lines.Add(new PurchaseLine(
                    line.ProductUid, Quantity.FromDecimal(line.Devices.Count, product.BaseUnit), line.UnitCost, noValue));
                units.Add(line.Devices);
                // The order line ids are kept in step with lines and units, one per purchase line,
                // null where a line is not tied to an order.
                counts.Add(line.OrderLineUid);
            }
            // The empty string and the null are passed for fields this flow does not capture.
            var request = new ApplicationProcurement.RecordPurchase(
                buy.SupplierUid, buy.LocationUid, buy.SupplierBillNumber, string.Empty, lines, noValue,
                buy.AmountPaid, buy.AccountUid, null, buy.Note, buy.ClientKey, buy.PaymentMethodName, buy.PaidFromCashDrawer,
                Devices: units, OrderUid: buy.OrderUid, OrderLineUids: counts, AllowOverdraft: buy.AllowOverdraft);
            var outcome = await host.Procurement.Record.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);
            return new DeviceBuyResult(outcome.Verdict, outcome.Result);
        }
    }

    /// <summary>Tells what scanned device codes are already known as, checked for the current actor.</summary>
    [EditionFeature(Feature.Devices)]
    private sealed partial class KnownDeviceLookup(
        ApplicationInventory.CheckDeviceCodesOperation check,
        ApplicationSecurity.IActorSource actors) : IKnownDeviceLookup;

    /// <summary>
    /// The planner that screens the devices of a purchase before it is saved: the same checks a
    /// purchase's own device intake runs, over the serial records.
    /// </summary>
    private ApplicationInventory.DeviceIntakePlanner? PurchaseDevicePlanner(TalroVia.Core.Capabilities.IIdGenerator ids) =>
        new(SerialRecords, ids, BusinessCountryOf, DeviceWarrantyJudge(), DevicePriceCeilingOf);
}
