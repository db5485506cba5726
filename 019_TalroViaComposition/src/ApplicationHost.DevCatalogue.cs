/*
 * Seeds development data into an onboarded shop and serves incoming branch peers. The catalogue
 * seeder validates the name and onboarding. It then either skips the import because the sentinel
 * product exists, or imports the sheet rows under a system actor with a few permissions. In both
 * cases, unless import rows failed, it runs the lot pass and merges that report into the returned
 * outcome. The cash-sale seeder builds a one-line cart for a single serial unit, opens a payment
 * for its totals, tenders exactly the total and finalises the draft as the system actor. The peer
 * server reads the current role and this device's record for each connection and hands the host's
 * planners and readers to the branch exchange.
 */
using TalroVia.Adapters.Lan;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Inventory;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Sync;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Security;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Imports one of the named sample catalogues into the onboarded shop, then
    /// seeds its lots. A catalogue whose sentinel product is already
    /// present is not imported again; its lots are still seeded.
    /// </summary>
    private async Task<DevSeedOutcome> SeedDevCatalogueAsync(string name, CancellationToken cancellationToken)
    {
        // An unknown name returns UnknownValue, and the message lists every known catalogue name
        // so the caller can pick a valid one.
        DevCatalogue? catalogue = DevCatalogues.Find(name);
        if (catalogue is null)
            return new DevSeedOutcome(DevSeedVerdict.UnknownValue, FormattableString.Invariant(
                $"'{name}' is not a sample catalogue; the names are {string.Join(", ", DevCatalogues.Names)}."));
        // Checked before the sentinel lookup, so a data folder with no business profile reports
        // NotOnboarded and neither imports nor seeds lots.
        if (BusinessProfiles.Read() is null)
            return new DevSeedOutcome(DevSeedVerdict.NotOnboarded,
                "No shop is onboarded in this data folder, so there is nowhere to import products to.");

        // The sentinel SKU marks a catalogue as already imported. Lots are still
        // seeded on this path, so a rerun can complete seeding an earlier run left unfinished.
        if (Products.FindBySku(catalogue.SentinelSku) is not null)
        {
            // The import is skipped here, but the lot pass below still runs, and WithLots folds
            // its report into this outcome.
            DevSeedOutcome already = new(DevSeedVerdict.AlreadyApplied, FormattableString.Invariant(
                $"The '{name}' catalogue is already in the shop (found {catalogue.SentinelSku}); nothing was written."));
            DevLotsPass alreadyLots = await EnsureDevLotsAsync(name, cancellationToken).ConfigureAwait(false);
            return WithLots(already, alreadyLots);
        }

        // The seeding actor carries only these six product and inventory permissions, and the
        // guarded import below runs under it.
        UserActor actor = DevSeedActor(
        [
            TalroVia.Application.Security.Permissions.ProductImport,
            TalroVia.Application.Security.Permissions.ProductCreate,
            TalroVia.Application.Security.Permissions.ProductEdit,
            TalroVia.Application.Security.Permissions.ProductViewCost,
            TalroVia.Application.Security.Permissions.InventoryAdjust,
            TalroVia.Application.Security.Permissions.InventoryReplenishmentManage,
        ]);
        // Only valid rows are imported: a product already present is left untouched and counted
        // among the duplicates.
        GuardedOutcome<ProductImportOutcome> guarded = await ImportProducts.InvokeAsync(actor,
            new ProductImportRequest(catalogue.SheetRows, ProductImportMode.ValidRowsOnly, true, false, null, null),
            cancellationToken).ConfigureAwait(false);
        // The guard verdict is checked before Result is read, so a refused invocation never
        // reaches the import outcome.
        if (guarded.Verdict != GuardVerdict.Executed)
            return new DevSeedOutcome(DevSeedVerdict.Refused, FormattableString.Invariant(
                $"The import was refused to the system identity ({guarded.Verdict})."));

        // An executed guard can still return a null result, and that is reported as a refusal
        // rather than dereferenced.
        ProductImportOutcome? outcome = guarded.Result;
        if (outcome is null)
            return new DevSeedOutcome(DevSeedVerdict.Refused, "The import returned no outcome.");
        // Anything other than a Done verdict carrying a result counts as a refusal.
        if (outcome.Verdict != ProductImportVerdict.Done || outcome.Result is not { } result)
            return new DevSeedOutcome(DevSeedVerdict.Refused, DescribeRefusal(outcome));

        // Invariant culture keeps the counts free of locale formatting, e.g. "created 120 products
        // (30 with opening stock), … skipped 4, left out 2, failed 0".
        string counts = string.Create(CultureInfo.InvariantCulture,
            $"created {result.Created} products ({result.OpeningStockRows} with opening stock), new categories {result.NewCategories}, brands {result.NewBrands}, attributes {result.NewAttributes}, attribute values {result.NewAttributeValues}, skipped {result.Duplicates}, left out {result.LeftOut}, failed {result.Failures.Count}");
        // Only the failure count picks the verdict: 0 failures gives Applied, 3 gives
        // AppliedWithFailures, and duplicates and left-out rows do not change it.
        DevSeedOutcome imported = new(
            result.Failures.Count == 0 ? DevSeedVerdict.Applied : DevSeedVerdict.AppliedWithFailures,
            FormattableString.Invariant($"The '{name}' catalogue: {counts}."));
        // When any row failed, lots are not seeded, so they are never attached to a
        // partially imported catalogue.
        if (result.Failures.Count != 0)
            return imported;

        // Reached only after an import in which no row failed.
        DevLotsPass lots = await EnsureDevLotsAsync(name, cancellationToken).ConfigureAwait(false);
        DevSeedOutcome withLots = WithLots(imported, lots);
        return withLots;
    }

    /// <summary>
    /// Sells one serial-numbered unit for exact cash and finalises the sale under the
    /// system identity; the failure text says why the sale was left out.
    /// </summary>
    private async Task<(bool Finalised, string Failure)> SeedCashSaleAsync(
        TalroVia.Domain.Catalog.Product product, decimal? price, TalroVia.Domain.Inventory.Serial unit,
        Guid location, TalroVia.Domain.Customers.Customer? buyer, CancellationToken cancellationToken)
    {
        // Only products with a stocked record can be sold, because its BaseUnit supplies the unit
        // of the one-item quantity.
        if (StockedProducts.Find(product.Uid) is not { } stocked)
            return (false, FormattableString.Invariant($"{product.Sku} is not a stocked product"));

        // An explicit price wins, then the product's retail price, then zero: price 250 sells at
        // 250 in the base currency even if a retail price is set.
        Money unitPrice = price is { } given
            ? Money.FromDecimal(given, BaseCurrency)
            : product.RetailPrice ?? Money.Zero(BaseCurrency);
        // The sole cart line, with id 1; the serial uid and number tie the sale to this exact
        // unit.
        CartLineInput line = new()
        {
            Id = 1L,
            ProductUid = product.Uid,
            ProductName = product.Name,
            Quantity = Quantity.FromDecimal(1m, stocked.BaseUnit),
            UnitPrice = unitPrice,
            SerialUid = unit.Uid,
            SerialNo = unit.SerialNo,
        };
        // Recalculated with no round-off and default rounding and discount values, so
        // cart.Lines[0] is the computed counterpart of the single input line.
        CartCalculation cart = CartCalculator.Recalculate([line], BaseCurrency, default(RoundingMode),
            RoundOffPolicy.None, default(ManualDiscount), default(CustomerGroupDiscount));
        // The draft line pairs the input line with its calculated line.
        SaleDraftLine[] lines = [new SaleDraftLine(line, cart.Lines[0], false)];

        // This actor carries only SalesCreate, which is enough to open the payment.
        UserActor actor = DevSeedActor([TalroVia.Application.Security.Permissions.SalesCreate]);
        GuardedOutcome<PaymentOpenResult> opened = await PaymentOpen.InvokeAsync(actor,
            new OpenPaymentRequest(cart.Totals, null), cancellationToken).ConfigureAwait(false);
        // The failure text carries both the guard verdict and the payment outcome, so the reason
        // the session is missing can be told apart.
        if (opened.Verdict != GuardVerdict.Executed || opened.Result.Session is not { } session)
            return (false, FormattableString.Invariant(
                $"the sales of the devices were left out: the payment dialog refused ({opened.Verdict}, {opened.Result.Outcome})"));

        // Tendering exactly the session total means Confirm should settle with no change due; if
        // it does not settle, Confirm returns null and the sale is left out.
        session.Tender(session.Totals.Total);
        PaymentComposition? payment = session.Confirm(string.Empty, Guid.Empty);
        if (payment is null)
            return (false, "the sales of the devices were left out: the exact cash did not settle the total");

        // A missing register falls back to Guid.Empty, and a missing buyer gives an empty customer
        // uid and name; the sale is finalised under the system actor uid.
        SaleFinalisationResult finalised = await SaleFinalisation.FinaliseAsync(new SaleDraft
        {
            Lines = lines,
            Payment = payment,
            CartTotals = cart.Totals,
            LocationUid = location,
            BranchUid = BranchUid,
            RegisterUid = RegisterUid ?? Guid.Empty,
            CustomerUid = buyer?.Uid ?? Guid.Empty,
            CustomerName = buyer?.Name ?? string.Empty,
        }, SystemIdentity.SystemActorUid, cancellationToken).ConfigureAwait(false);
        // Only Completed counts as finalised; any other verdict is named in the failure together
        // with the unit's serial number.
        return finalised.Verdict == SaleFinalisationVerdict.Completed
            ? (true, string.Empty)
            : (false, FormattableString.Invariant($"the sale of {unit.SerialNo} ended as {finalised.Verdict}"));
    }

    /// <summary>
    /// Serves one incoming peer connection: pairing, replication, stream sets and
    /// documents, answered under this device's current branch role and ordinal.
    /// </summary>
    private async Task ServeBranchPeerAsync(PeerConnection connection, CancellationToken cancellationToken)
    {
        // A signer over this host's branch authority keys is built for each connection and signs
        // coordinator claims during the exchange.
        ICoordinatorClaimSigner signer = new BranchAuthorityClaimSigner(branchAuthorityKeys);
        // The role is read for each connection, so a role change applies to the next peer that
        // connects.
        TalroVia.Application.Network.BranchRole role =
            await BranchRole.CurrentAsync(cancellationToken).ConfigureAwait(false);
        // When no self device record exists, the host's DeviceOrdinal is used as the serving
        // ordinal.
        TalroVia.Persistence.Device.DeviceRecord? self =
            await ReadSelfDeviceAsync(cancellationToken).ConfigureAwait(false);
        // The exchange drives the protocol and calls back into these host delegates for
        // redemption, chunk and stream-set plans, documents, revocations, identities, credentials
        // and peer-version recording.
        await BranchExchange.ServeAsync(
            connection,
            pairing.RedeemAsync,
            PlanChunkAsync,
            PlanStreamSetAsync,
            ReadDocumentsAsync,
            signer,
            new ReplicationServingRole(role, self?.Ordinal ?? DeviceOrdinal),
            sharedDataset,
            ClaimRegistry,
            ReadRevocations,
            ReadMasterIdentityAsync,
            ReadBranchCredentialsAsync,
            RecordPeerVersionAsync,
            cancellationToken).ConfigureAwait(false);
    }
}
