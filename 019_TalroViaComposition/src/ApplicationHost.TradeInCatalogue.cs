using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Parties;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.TradeIn;
using TalroVia.Presentation.ViewModels;
using SecurityPermissions = TalroVia.Application.Security.Permissions;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private sealed partial class HostTradeInCatalogue : ITradeInCatalogue
    {
        public async Task<TradeInProductCreation> CreateAsync(string name, DeviceType type, Guid? brandUid,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(name);

            // A name of only whitespace is refused as NameRequired before any catalogue or permission
            // work is done. The trimmed name is what gets stored and returned.
            if (name.Trim().Length == 0)
            {
                return new TradeInProductCreation(null, TradeInProductRefusal.NameRequired);
            }

            IReadOnlyList<CounterUnitChoice> units = new CounterCatalogEntry(host.Permissions, host.Catalog,
                host.Units, host.ProductSearch).Units;

            if (units.Count == 0)
            {
                return new TradeInProductCreation(null, TradeInProductRefusal.NoUnit);
            }

            string unitCode = units.FirstOrDefault(
                // Pc is the kind a used good is counted in; the first choice only serves a catalogue
                // with no Pc unit ever seeded.
                each => string.Equals(each.Code, "pc", StringComparison.OrdinalIgnoreCase)).Code ?? units[0].Code;

            // The acting user is captured when the call is made. The guarded call enforces
            // permission and licence, so this method does not check them itself.
            GuardedOutcome<CatalogEditOutcome> outcome = await host.Catalog.CreateForTradeIn
                .InvokeAsync(host.Permissions.BeginActionAs(),
                    new NewTradeInProduct(name.Trim(), type, unitCode, host.BaseCurrency, brandUid),
                    cancellationToken).ConfigureAwait(true);

            // The licence stock block has its own refusal. Every other non-allowed verdict, such
            // as a missing permission, becomes a plain failure.
            if (outcome.Verdict == GuardVerdict.LicenceLocked)
            {
                return new TradeInProductCreation(null, TradeInProductRefusal.Denied);
            }

            if (outcome.Verdict != GuardVerdict.Executed)
            {
                return new TradeInProductCreation(null, TradeInProductRefusal.Failed);
            }

            return outcome.Result.Verdict switch
            {
                CatalogEditVerdict.Applied =>
                    new TradeInProductCreation(new TradeInProduct(outcome.Result.ProductUid, name.Trim(), string.Empty, type, false),
                        TradeInProductRefusal.None),
                CatalogEditVerdict.MandatoryFieldMissing => new TradeInProductCreation(null, TradeInProductRefusal.NameRequired),
                _ => new TradeInProductCreation(null, TradeInProductRefusal.Failed),
            };
        }

        /// <summary>
        ///     The catalogue library's picking source, built lazily on first use.
        /// </summary>
        private ILibraryPicking Library => library ??= host.LibraryPickingFor(LibraryDocument.Purchase);

        /// <summary>
        ///     The library is offered only away from a client till, and only while the acting user
        ///     may take trade-ins.
        /// </summary>
        private bool OffersLibrary =>
            !host.tradeInOnClientTill
            && host.Permissions.BeginActionAs().Permissions.Has(SecurityPermissions.SaleTradeIn);

        public async Task<TradeInLibrarySuggestions> SearchLibraryAsync(string text, int limit,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(text);

            string query = text.Trim();

            // The order matters: an empty query or a non-positive limit returns before
            // OffersLibrary checks permissions and before the library is built lazily.
            if (query.Length == 0 || limit <= 0 || !OffersLibrary || Library is not { } source)
            {
                return TradeInLibrarySuggestions.None;
            }

            // An eight-to-fourteen digit query is treated as a code and looked up by code; anything
            // else is a word search.
            LibraryPickResult result = query.Length is >= 8 and <= 14 && query.All(char.IsAsciiDigit)
                ? await source.FindAllByCodeAsync(query, cancellationToken).ConfigureAwait(false)
                : await source.SearchAsync(query, limit * 4, cancellationToken).ConfigureAwait(false);

            // The filter runs before Take, so a result never holds more than the limit and holds
            // fewer only when too few picks qualify. The header text is kept only when at least
            // one item survives.
            TradeInLibraryItem[] items = result.Picks
                // Only serial-tracked items, or families with a serial-tracked option, trimmed to
                // [limit].
                .Where(pick => pick.IsSerialTracked
                    || pick.Options.Any(option => option.IsSerialTracked))
                .Take(limit)
                .Select(pick => new TradeInLibraryItem(
                    pick.ItemUid, pick.Name, pick.Detail, pick.MarkText, pick.IsFamily))
                .ToArray();

            return items.Length == 0
                ? TradeInLibrarySuggestions.None
                : new TradeInLibrarySuggestions(items, result.HeaderText);
        }

        public async Task<TradeInProductCreation> CreateFromLibraryAsync(Guid itemUid,
            CancellationToken cancellationToken)
        {
            // A till or permission refusal is reported as a licence refusal. Library must stay
            // after OffersLibrary so the lazy build never runs for a user who may not use it.
            if (!OffersLibrary || Library is not { } source)
            {
                return new TradeInProductCreation(null, TradeInProductRefusal.Denied);
            }

            LibraryPick? pick = source.Find(itemUid);

            if (pick is null)
            {
                return new TradeInProductCreation(null, TradeInProductRefusal.Failed);
            }

            // A family is made through all of its options; a single item through itself.
            LibraryPick[] lines = pick.IsFamily ? pick.Options.ToArray() : [pick];

            // Returning here keeps MakeAsync from being called with an empty line list.
            if (lines.Length == 0)
            {
                // A family with no options left: nothing to make.
                return new TradeInProductCreation(null, TradeInProductRefusal.Failed);
            }

            ILibraryPicking owner = source;
            List<LibraryMakeLine> many = [];
            many.AddRange(lines.Select(each => new LibraryMakeLine(each.ItemUid, null, null, null, true, "")));
            IReadOnlyList<LibraryMade> answers = await owner.MakeAsync(many, cancellationToken)
                .ConfigureAwait(false);

            // Lines are made in one call. The first answer with no failure text stands for the
            // whole pick, even if later lines failed.
            LibraryMade? made = answers.FirstOrDefault(answer => answer.FailureText.Length == 0);

            // A created line carries no product uid when the make step returns nothing usable, so
            // this is treated like a failure. The first non-empty failure text is passed on so the
            // screen can show the library's own reason.
            if (made?.ProductUid is not { } productUid)
            {
                return new TradeInProductCreation(null, TradeInProductRefusal.Failed,
                    answers.FirstOrDefault(answer => answer.FailureText.Length > 0)?.FailureText ?? "");
            }

            TradeInProduct? product;

            if (pick.IsFamily)
            {
                // The whole family is one trade-in device; its type falls back to the first
                // variant's when the parent carries none.
                Guid parent = made.ParentProductUid ?? productUid;
                Product? familyProduct = host.Products.Find(parent);
                product = familyProduct is null
                    ? null
                    : new TradeInProduct(parent, familyProduct.Name, string.Empty,
                        familyProduct.DeviceType != DeviceType.None
                            ? familyProduct.DeviceType
                            : host.Products.VariantsOf(parent, false) is { Count: > 0 } variants
                                ? variants[0].DeviceType
                                : DeviceType.None, true);
            }
            else
            {
                product = await FindAsync(productUid, cancellationToken).ConfigureAwait(false);
            }

            if (product is null)
            {
                return new TradeInProductCreation(null, TradeInProductRefusal.Failed);
            }

            // Only a device type that trade-in offers is accepted.
            return TradeInDeviceTypes.IsTradeInType(product.Type)
                ? new TradeInProductCreation(product, TradeInProductRefusal.None)
                : new TradeInProductCreation(null, TradeInProductRefusal.NotATradeInDevice);
        }
    }

    [EditionFeature(Feature.TradeIn)]
    private sealed class HostTradeInSellers(ApplicationHost host) : ITradeInSellers
    {
        /// <summary>
        ///     The most customers the seller picker lists.
        /// </summary>
        private const int Bound = 500;

        public bool CanCreate =>
            host.Permissions.BeginActionAs().Permissions.Has(SecurityPermissions.CustomerCreate);

        public Task<IReadOnlyList<TradeInSeller>> ListAsync(CancellationToken cancellationToken)
        {
            // Permissions are read on the calling thread before work moves to the pool, so the
            // check uses the user acting when the call was made.
            IPermissionSet permissions = host.Permissions.BeginActionAs().Permissions;

            return Task.Run<IReadOnlyList<TradeInSeller>>(() =>
            {
                if (!permissions.Has(SecurityPermissions.CustomerView))
                {
                    return [];
                }

                List<TradeInSeller> sellers = [];
                // At most Bound customers are fetched, and the walk-in row is then removed. The
                // list can therefore hold fewer than Bound sellers even when more customers exist.
                sellers.AddRange(host.Customers.List(string.Empty, false, Bound)
                        .Where(customer => !customer.IsWalkIn)
                        .Select(Seller));

                return sellers;
            }, cancellationToken);
        }

        public Task<TradeInCnic> CnicOnFileAsync(Guid customerUid, CancellationToken cancellationToken)
        {
            IPermissionSet permissions = host.Permissions.BeginActionAs().Permissions;

            return Task.Run<TradeInCnic>(() =>
            {
                // Permission checks for the CNIC lookup are left to the seller links, which
                // receive the captured permission set.
                CustomerCnicOnFile outcome = host.PartyLinks.Sellers.CnicOnFile(customerUid, permissions);

                return new TradeInCnic(outcome.Found, outcome.HasCnic, outcome.Number);
            }, cancellationToken);
        }

        public Task<TradeInSeller?> FindAsync(Guid customerUid, CancellationToken cancellationToken)
        {
            IPermissionSet permissions = host.Permissions.BeginActionAs().Permissions;

            return Task.Run<TradeInSeller?>(() =>
            {
                // Without view permission the seller is reported as not found rather than refused,
                // the same answer as an unknown uid.
                Customer? customer = permissions.Has(SecurityPermissions.CustomerView)
                    ? host.Customers.Find(customerUid)
                    : null;

                // The walk-in row is never a target.
                return customer is null || customer.IsWalkIn ? null : Seller(customer);
            }, cancellationToken);
        }

        public async Task<TradeInCustomerCreation> CreateAsync(string name, string phone,
            CancellationToken cancellationToken)
        {
            // The permission check comes before the guarded create, so a user without create
            // rights is refused without a round trip.
            if (!CanCreate)
            {
                return new TradeInCustomerCreation(null, TradeInCustomerRefusal.Denied, string.Empty);
            }

            GuardedOutcome<CustomerOutcome> outcome = await host.CustomerAdmin.Create.InvokeAsync(
                host.Permissions.BeginActionAs(),
                new CustomerEdit { Name = name.Trim(), Phone = phone.Trim() },
                cancellationToken).ConfigureAwait(true);

            if (outcome.Verdict != GuardVerdict.Executed)
            {
                return new TradeInCustomerCreation(null,
                    outcome.Verdict == GuardVerdict.PermissionDenied ? TradeInCustomerRefusal.Denied : TradeInCustomerRefusal.Failed,
                    string.Empty);
            }

            CustomerOutcome result = outcome.Result;

            // Only an applied verdict with a real, readable customer counts as created. A clash
            // names the customer already held so the screen can show which entry clashed.
            if (result.Verdict == CustomerVerdict.Applied && result.Uid != Guid.Empty
                && host.Customers.Find(result.Uid) is { } created)
            {
                return new TradeInCustomerCreation(Seller(created), TradeInCustomerRefusal.None, string.Empty);
            }

            return new TradeInCustomerCreation(
                null,
                result.Verdict switch
                {
                    CustomerVerdict.DuplicatePhone => TradeInCustomerRefusal.PhoneTaken,
                    CustomerVerdict.NameOrPhoneRequired => TradeInCustomerRefusal.Incomplete,
                    _ => TradeInCustomerRefusal.Failed,
                },
                result.Candidates.Count > 0 ? result.Candidates[0].Existing.Name : string.Empty);
        }

        private static TradeInSeller Seller(Customer customer) => new(
            customer.Uid,
            customer.Name.Length > 0 ? customer.Name : customer.NameUrdu.Length > 0
                ? customer.NameUrdu
                : customer.Code,
            // The primary phone as typed; the CNIC flag only tells whether one is on file, never
            // the number.
            customer.PrimaryPhone?.Typed ?? string.Empty,
            customer.Cnic.Length > 0);
    }
}
