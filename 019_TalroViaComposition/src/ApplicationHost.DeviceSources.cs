using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.TradeIn;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>Owns the application's object graph and wires it to the UI.</summary>
public sealed partial class ApplicationHost : IDisposable
{
    private sealed partial class KnownDeviceLookup : IKnownDeviceLookup
    {
        public async Task<KnownDevice> FindAsync(string code, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(code);
            // Mixed parse: a label box field styled for this identifier carries dashes, and the
            // desk lookup has to see it bare either way.
            DeviceCodeParse parsed = DeviceCodes.ParseMixed(code);
            // No parse, a rejected parse, or a parse that carries no identifier at all: nothing to
            // ask about.
            if (parsed.Codes.Count == 0 || !parsed.IsClean) return null;
            // The actor is taken on the calling thread, before the work moves to the pool.
            UserActor actor = actors.BeginActionAs();
            // The check runs on the pool so the UI thread stays free. ConfigureAwait(true) brings
            // the result back to the caller's context.
            GuardedOutcome<IReadOnlyList<DeviceCodeVerdict>> outcome = await Task.Run(
                () => check.InvokeAsync(actor, parsed.Codes, cancellationToken), cancellationToken).ConfigureAwait(true);
            // A refused or failed check counts as not found, not as an error.
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null) return null;
            // First unit, found or taken.
            DeviceCodeVerdict? verdict = outcome.Result.FirstOrDefault(
                v => v.Device is not null && v.Kind is DeviceCodeVerdictKind.Held or DeviceCodeVerdictKind.Left);
            // The verdict is non-null whenever a device was found, so the verdict! below holds.
            Serial? device = verdict?.Device;
            if (device is null) return null;
            return new KnownDevice(
                verdict!.Kind == DeviceCodeVerdictKind.Held ? KnownDeviceKind.OnShelf : KnownDeviceKind.SoldBefore,
                device.ProductUid,
                EntryOf(device));
        }

        // The unit as the capture sheet re-keys it; a missing condition is offered as used.
        private static DeviceUnitEntry EntryOf(Serial device) => new(
            device.Codes,
            device.Condition ?? DeviceCondition.Used,
            device.SellingPrice,
            device.MinPrice,
            device.BatteryHealthPercent,
            device.BatteryCycleCount,
            device.ConditionNote ?? string.Empty,
            new DeviceFacts
            {
                CarrierLocked = device.Facts.CarrierLocked,
                PtaApproved = device.Facts.PtaApproved,
                LocksCleared = device.Facts.LocksCleared,
            },
            ReadmitSerialUid: device.Uid);
    }

    [EditionFeature(Feature.DeviceTracking)]
    private sealed class NoReceiptDeviceProbe
    {
        private CheckDeviceCodesOperation check;
        private ISerialSaleLookup sales;
        private Func<Guid, string> productName;

        public NoReceiptDeviceProbe(CheckDeviceCodesOperation check, ISerialSaleLookup sales, Func<Guid, string> productName)
        {
            this.check = check;
            this.sales = sales;
            this.productName = productName;
        }

        public async Task<NoReceiptDeviceFinding> FindAsync(string code, UserActor actor, CancellationToken cancellationToken)
        {
            // Clean or nothing: a label box field styled for this identifier carries dashes, and
            // the lookup has to see the serial bare.
            DeviceCodeParse parsed = DeviceCodes.ParseMixed(code);
            if (parsed.Codes.Count == 0 || !parsed.IsClean) return null;
            GuardedOutcome<IReadOnlyList<DeviceCodeVerdict>> outcome = await Task.Run(
                () => check.InvokeAsync(actor, parsed.Codes, cancellationToken), cancellationToken).ConfigureAwait(true);
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null) return null;
            // Only a sold unit that still points at its sale line can be traced to a sale; a sold
            // verdict without a line falls through to the not-found test.
            DeviceCodeVerdict? taken = outcome.Result.FirstOrDefault(
                v => v.Kind == DeviceCodeVerdictKind.Left && v.Device is { State: SerialState.Sold, SoldSaleLineUid: not null });
            if (taken?.Device is { SoldSaleLineUid: { } line })
            {
                SerialSaleFacts facts = await Task.Run(() => sales.FactsFor(line), cancellationToken).ConfigureAwait(true);
                // When the sale facts cannot be read, this goes on to the new-code test, and an
                // empty reply ends as null below.
                if (facts is not null) return new NoReceiptDeviceFinding(
                    NoReceiptDeviceKind.SoldHere, code, productName(taken.Device.ProductUid), facts.SaleUid, facts.BusinessNumber, facts.CustomerName);
            }
            // An unknown readable unit: every code it carries is new.
            if (outcome.Result.Count > 0 && outcome.Result.All(v => v.IsNew))
                return new NoReceiptDeviceFinding(NoReceiptDeviceKind.Unknown, code, string.Empty, Guid.Empty, string.Empty, string.Empty);
            // A mix of known and new codes, or a known unit that is not traceable as sold, is
            // neither a traced sale nor an unknown unit.
            return null;
        }
    }

    [EditionFeature(Feature.DeviceTracking)]
    private sealed class DevicePageSources : IDevicePageSources
    {
        private ApplicationHost host;

        public DevicePageSources(ApplicationHost host) => this.host = host;

        /// <summary>
        /// Returns null when no serial record carries this code.
        /// </summary>
        public Guid? FindDevice(string code) => host.SerialRecords.FindByCode(code)?.Uid;

        public IReadOnlyList<DeviceVariantChoice> VariantChoices(Guid productUid)
            => host.DeviceVariantChoices.ChoicesFor(productUid);

        /// <summary>The customer master behind each party in the list, with the name and contacts the
        /// party row itself does not carry.</summary>
        public IReadOnlyDictionary<Guid, DevicePartyContact> PartyContacts(IReadOnlyCollection<DevicePartyRef> parties)
        {
            Dictionary<Guid, DevicePartyContact> contacts = new();
            // Phone, CNIC and address stay with the permission that grants customer personal data;
            // the name rides along with the login that can reach this page at all
            bool seesContacts = host.Permissions.Has(TalroVia.Application.Security.Permissions.CustomerViewPii);
            // The supplier-to-customer map is read only when a supplier is present; a list of
            // customers alone needs no map.
            IReadOnlyDictionary<Guid, Guid> customers = parties.Any(party => party.IsSupplier)
                ? host.PartyLinks.CustomerOfEachSupplier()
                : new Dictionary<Guid, Guid>();
            foreach (DevicePartyRef party in parties)
            {
                // A supplier reaches its customer master through the link map; a customer party is
                // its own master.
                Guid? masterUid = party.IsSupplier
                    ? (customers.TryGetValue(party.PartyUid, out Guid linked) ? linked : null)
                    : party.PartyUid;
                // A supplier with no linked customer, or a master that no longer exists, gets no
                // entry, so callers must allow for missing keys.
                if (masterUid is not Guid customerUid) continue;
                TalroVia.Domain.Customers.Customer master = host.Customers.Find(customerUid);
                if (master is null) continue;
                // Only the first address is used. Blank parts are dropped so no stray ", "
                // separators appear.
                string street = master.Addresses.Count > 0
                    ? string.Join(", ", new[] { master.Addresses[0].Line, master.Addresses[0].Area, master.Addresses[0].City }.Where(part => part.Trim().Length > 0))
                    : string.Empty;
                // Keyed by the party uid as passed in, not by the master uid, so a supplier's row
                // finds its contact under its own id.
                contacts[party.PartyUid] = new DevicePartyContact(
                    master.Uid, master.Name,
                    seesContacts ? (master.PrimaryPhone?.Typed ?? string.Empty) : string.Empty,
                    seesContacts ? master.Cnic : string.Empty, // the CNIC rides along so the owner can tell two namesakes apart
                    seesContacts ? street : string.Empty);
            }
            return contacts;
        }
    }

    [EditionFeature(Feature.DeviceTracking)]
    private sealed class SerialPageSources : ISerialPageSources
    {
        private ApplicationHost host;
        private ILibraryPicking library;
        private bool libraryAsked;

        public SerialPageSources(ApplicationHost host) => this.host = host;

        public IProductPicking Picking => host.ProductPicking;

        public ILibraryPicking Library
        {
            get
            {
                // The flag caches a null result too, so a document with no library is looked up
                // only once per instance.
                if (!libraryAsked)
                {
                    library = host.LibraryPickingFor(LibraryDocument.Devices);
                    libraryAsked = true;
                }
                return library;
            }
        }

        public SerialProductFamily ReadFamily(Guid productUid)
        {
            // Returns null for a missing or inactive product, or for one that does not capture
            // serials.
            TalroVia.Domain.Catalog.Product chosen = host.Products.Find(productUid);
            // Only an active product that captures serials becomes a capture target
            if (chosen is null
                || chosen.State != ProductState.Active
                || chosen.SerialCaptureMode == SerialCaptureMode.Off)
                return null;
            // A variant is read through its family, with the variant itself as the selected one
            TalroVia.Domain.Catalog.Product main = chosen.ParentUid is Guid parentUid
                && host.Products.Find(parentUid) is TalroVia.Domain.Catalog.Product parent
                ? parent : chosen;
            bool seesCost = host.Permissions.Has(TalroVia.Application.Security.Permissions.ProductViewCost);
            // Variants that do not capture serials are left out. Cost is shown only to logins that
            // hold the cost permission.
            SerialVariantChoice[] variants = host.Products.VariantsOf(main.Uid, false)
                .Where(variant => variant.SerialCaptureMode != SerialCaptureMode.Off)
                .Select(variant => new SerialVariantChoice(
                    variant.Uid,
                    ShortName(main.Name, variant.Name),
                    variant.RetailPrice,
                    variant.MinSellingPrice,
                    seesCost ? variant.CostPrice : null,
                    host.Products.Find(variant.Uid)?.WarrantyCovers ?? Array.Empty<WarrantyCover>(),
                    variant.DeviceType,
                    host.DevicePriceCeilingFor(variant)))
                .ToArray();
            return new SerialProductFamily(
                main.Uid,
                main.Name,
                main.DeviceType,
                main.RetailPrice,
                variants,
                PickedVariantUid: chosen.ParentUid is null ? null : chosen.Uid,
                MinPrice: main.MinSellingPrice,
                Cost: seesCost ? main.CostPrice : null,
                Covers: main.WarrantyCovers ?? Array.Empty<WarrantyCover>(),
                Ceiling: host.DevicePriceCeilingFor(main));
        }

        /// <summary>Variant name without the family name that might lead it</summary>
        private static string ShortName(string mainName, string fullName)
        {
            if (!fullName.StartsWith(mainName, StringComparison.OrdinalIgnoreCase)) return fullName;
            // Strips the family name plus any separators after it, so "iPhone 13 · 128 GB" under
            // "iPhone 13" gives "128 GB". The comparison ignores case, so "IPHONE 13 128" under
            // "iPhone 13" also shortens. A name that is only the family name keeps its full text
            // rather than going blank.
            string rest = fullName.Substring(mainName.Length).TrimStart(' ', '·', '-', '–', '—', ':', ',');
            return rest.Length == 0 ? fullName : rest;
        }

        public IReadOnlyList<SerialPlaceChoice> Locations()
        {
            // The multi-location setting can be off: the page then names no room at all
            if (!EditionFeatures.Has(Feature.MultiLocation))
                return Array.Empty<SerialPlaceChoice>();
            // Every active room of the branch bar the held kind, by name
            List<SerialPlaceChoice> choices = host.Locations.ListOf(host.BranchUid)
                .Where(location => location.IsActive && !location.IsArchived
                    && location.Kind != 4)
                .OrderBy(location => location.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(location => new SerialPlaceChoice(location.Uid, location.Name))
                .ToList();
            return choices;
        }

        public Guid DefaultLocation() => host.SellableLocationUid();
    }

    [EditionFeature(Feature.DeviceTracking)]
    private sealed partial class HostTradeInCatalogue : ITradeInCatalogue
    {
        private ApplicationHost host;
        private const int OverFetch = 4;
        private ILibraryPicking library;

        public HostTradeInCatalogue(ApplicationHost host) => this.host = host;

        // Creating a trade-in product is the master's: a client till never offers it.
        public bool CanCreate => !host.tradeInOnClientTill
            && host.Permissions.BeginActionAs().Permissions.Has(TalroVia.Application.Security.Permissions.SaleTradeIn);

        // A client till whose login holds the trade-in permission is told that creating happens
        // on the master.
        public bool CreateIsMasterOnly => host.tradeInOnClientTill
            && host.Permissions.BeginActionAs().Permissions.Has(TalroVia.Application.Security.Permissions.SaleTradeIn);

        public async Task<IReadOnlyList<TradeInProduct>> SearchAsync(string text, int limit, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(text);
            // A blank search or a non-positive limit returns an empty list and never reaches the
            // picker.
            if (text.Trim().Length == 0 || limit <= 0) return Array.Empty<TradeInProduct>();
            // Over-fetch: the device-type screen below thins the shortlist after the fact.
            ProductPickResult picked = await host.ProductPicking.SearchAsync(
                    text,
                    new ProductPickScope(ProductSearchScope.All, false, false,
                        Math.Min(ReportSearchLimit, limit * OverFetch), null, false),
                    cancellationToken).ConfigureAwait(false);
            if (picked.Picks.Count == 0) return Array.Empty<TradeInProduct>();
            Guid[] picks = picked.Picks.Select(pick => pick.Uid).ToArray();
            // One batched read for the rows, one batched parent lookup, instead of a Find per row.
            Dictionary<Guid, TalroVia.Domain.Catalog.Product> rows = host.Products.FindMany(picks).ToDictionary(product => product.Uid);
            // Holds the picks that have variants of their own; the flag lets the row offer a
            // variant step.
            IReadOnlySet<Guid> variants = host.Products.ParentsAmong(picks);
            List<TradeInProduct> matches = new();
            foreach (ProductPick pick in picked.Picks)
            {
                // A pick whose row is missing from the batched read is skipped rather than
                // failing, as is a device type that takes no trade-ins.
                if (!rows.TryGetValue(pick.Uid, out TalroVia.Domain.Catalog.Product product)
                    || !TradeInDeviceTypes.IsTradeInType(product.DeviceType)) continue;
                matches.Add(new TradeInProduct(product.Uid, product.Name, string.Empty, product.DeviceType,
                    variants.Contains(product.Uid)));
                // Stops once the limit is reached, so the over-fetched shortlist never returns
                // more rows than were asked for.
                if (matches.Count == limit) break;
            }
            return matches;
        }

        public Task<IReadOnlyList<TradeInProduct>> VariantsOfAsync(Guid parentUid, CancellationToken cancellationToken)
            => Task.Run<IReadOnlyList<TradeInProduct>>(() => host.Products
                .VariantsOf(parentUid, false)
                .Where(variant => TradeInDeviceTypes.IsTradeInType(variant.DeviceType))
                .Select(variant => new TradeInProduct(variant.Uid, variant.Name,
                    host.DeviceVariantChoices.ChoicesFor(variant.Uid).FirstOrDefault(choice => choice.ProductUid == variant.Uid)?.Label ?? string.Empty,
                    variant.DeviceType, false))
                .ToArray(), cancellationToken);

        /// <summary>Reads one product: its name, its variant label and its device type, or nothing
        /// at all when it is gone.</summary>
        public Task<TradeInProduct> FindAsync(Guid uid, CancellationToken cancellationToken)
            => Task.Run<TradeInProduct>(() =>
            {
                TalroVia.Domain.Catalog.Product row = host.Products.Find(uid);
                if (row is null) return null;
                // A variant carries its family's name: the row shows "iPhone" with "64 GB NON-PTA".
                if (row.ParentUid is Guid parentUid && host.Products.Find(parentUid) is { } family)
                {
                    string label = host.DeviceVariantChoices.ChoicesFor(uid).FirstOrDefault(choice => choice.ProductUid == uid)?.Label ?? string.Empty;
                    // the variant's own type, else the family's
                    DeviceType family_type = row.DeviceType != DeviceType.None ? row.DeviceType : family.DeviceType;
                    return new TradeInProduct(uid, family.Name, label, family_type, false)
                        { ImageHash = row.ImageHash.Length > 0 ? row.ImageHash : family.ImageHash, TileColour = row.TileColour.Length > 0 ? row.TileColour : family.TileColour };
                }
                return new TradeInProduct(uid, row.Name, string.Empty, row.DeviceType, host.Products.HasVariants(uid))
                    { ImageHash = row.ImageHash, TileColour = row.TileColour };
            }, cancellationToken);

        /// <summary>Every non-archived brand, sorted by name.</summary>
        public Task<IReadOnlyList<TradeInBrand>> BrandsAsync(CancellationToken cancellationToken)
            => Task.Run<IReadOnlyList<TradeInBrand>>(() => host.Brands
                .List()
                .Where(brand => !brand.IsArchived)
                .OrderBy(brand => brand.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(brand => new TradeInBrand(brand.Uid, brand.Name))
                .ToArray(), cancellationToken);
    }
}
