/*
 * Gives a sales counter access to the catalogue through existing operations: a text search, the
 * list of unarchived units, and product creation or barcode attachment. Each call asks the actor
 * source for a fresh actor and passes it to the guarded operation, so permission checks run per
 * call. Creation and barcode assignment both end in Answer, which folds the guard's verdict and
 * the catalogue edit's verdict into one counter verdict. Search instead turns any outcome that did
 * not execute into an empty hit list.
 */
using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Core.Devices;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// What <see cref="CounterCatalogEntry"/> gives the counter back.
///
/// <para><paramref name="ProductUid"/> and <paramref name="ConflictingProductName"/> are what the upsert needs:
/// <see cref="CounterCatalogVerdict.Created"/> gives the row's id, so a panel
/// does not have to re-find the product to act on it. <see cref="CounterCatalogVerdict.CodeTaken"/>
/// gives the holder's name too, because the choice is between reusing the code
/// and picking another one.</para>
/// </summary>
public readonly record struct CounterCatalogOutcome(
    CounterCatalogVerdict Verdict,
    Guid ProductUid,
    string ConflictingProductName);

/// <summary>
/// The counter's way into the catalogue: search, the active units, and creating
/// or re-coding a product without leaving the sale.
/// </summary>
public sealed class CounterCatalogEntry(
    IActorSource actors,
    CatalogAdministration catalog,
    IUnitStore units,
    ProductSearchOperation search)
    : ICounterCatalogEntry
{
    private readonly IActorSource actors = actors ?? throw new ArgumentNullException(nameof(actors));
    private readonly CatalogAdministration catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    private readonly IUnitStore units = units ?? throw new ArgumentNullException(nameof(units));
    private readonly ProductSearchOperation search = search ?? throw new ArgumentNullException(nameof(search));

    public IReadOnlyList<ProductHit> Find(string term, int limit)
    {
        // A null, empty or whitespace term returns no hits without running the search, so no actor
        // is started.
        if (string.IsNullOrWhiteSpace(term))
        {
            return Array.Empty<ProductHit>();
        }

        // Blocks the caller until the asynchronous search completes. The request searches
        // everything across all scopes, with the default customer group discount value.
        var outcome = search.InvokeAsync(
                actors.BeginActionAs(),
                new ProductSearchRequest(term, false, limit, ProductSearchMode.Everything, false,
                    default(CustomerGroupDiscount), ProductSearchScope.All, null, false, false, null, null),
                CancellationToken.None)
            .GetAwaiter().GetResult();

        // To the caller, a refused or failed search looks the same as a search with no matches.
        return outcome.Verdict == GuardVerdict.Executed ? outcome.Result.Hits : Array.Empty<ProductHit>();
    }

    /// <summary>
    /// Builds a new list on every read and leaves out archived units. Each choice carries only the
    /// unit's code and name.
    /// </summary>
    public IReadOnlyList<CounterUnitChoice> Units =>
        [.. units.List().Where(unit => !unit.IsArchived).Select(unit => new CounterUnitChoice(unit.Code, unit.Name))];

    public Task<CounterCatalogOutcome> CreateForCodeAsync(
        string code, string name, Money price, string unitCode, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(unitCode);

        // Keeps the quick request's defaults, so a product created for a scanned code is stocked,
        // has no serial tracking, no warranty covers and no device type.
        return CreateProductAsync(new QuickProductRequest(name, price, unitCode, Code: code), cancellationToken);
    }

    public async Task<CounterCatalogOutcome> CreateProductAsync(
        QuickProductRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request.Name);
        ArgumentNullException.ThrowIfNull(request.UnitCode);

        // Serial tracking holds only for a stocked product. For example, a service request with
        // TracksSerials true is created with capture off and device type None.
        var tracksSerials = request.TracksSerials && request.Type == ProductType.Stocked;
        // Every product created here is marked incomplete. A null code or warranty list becomes an
        // empty one, so the new product never holds null there.
        var product = new NewProduct
        {
            Name = request.Name,
            Price = request.Price,
            UnitCode = request.UnitCode,
            Type = request.Type,
            SerialCaptureMode = tracksSerials ? SerialCaptureMode.OneCode : SerialCaptureMode.Off,
            DeviceType = tracksSerials ? request.DeviceType : DeviceType.None,
            Barcode = request.Code ?? string.Empty,
            IsIncomplete = true,
            WarrantyCovers = request.WarrantyCovers ?? Array.Empty<WarrantyCover>(),
        };

        var outcome = await catalog.Create.InvokeAsync(actors.BeginActionAs(), product, cancellationToken)
            .ConfigureAwait(false);
        return Answer(outcome, CounterCatalogVerdict.Created);
    }

    public async Task<CounterCatalogOutcome> AttachCodeAsync(
        string code, Guid productUid, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(code);

        // This returns the same guarded outcome shape as creation, so Answer maps it with Attached
        // as the success verdict.
        var outcome = await catalog.AssignBarcode.InvokeAsync(
                actors.BeginActionAs(), new AssignBarcodeRequest(productUid, code, 1, null), cancellationToken)
            .ConfigureAwait(false);
        return Answer(outcome, CounterCatalogVerdict.Attached);
    }

    private static CounterCatalogOutcome Answer(GuardedOutcome<CatalogEditOutcome> outcome, CounterCatalogVerdict applied)
    {
        // Permission refusal gets its own verdict. Every other guard verdict that did not execute
        // becomes Failed with an empty id.
        if (outcome.Verdict == GuardVerdict.PermissionDenied)
        {
            return new CounterCatalogOutcome(CounterCatalogVerdict.PermissionRefused, Guid.Empty, "");
        }

        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return new CounterCatalogOutcome(CounterCatalogVerdict.Failed, Guid.Empty, "");
        }

        var edit = outcome.Result;
        // Only CodeTaken keeps both the product id and the holder's name from the edit, and
        // Applied keeps the id. Every other verdict gives Guid.Empty and an empty name, and an
        // edit verdict not listed here falls to Failed.
        return edit.Verdict switch
        {
            CatalogEditVerdict.Applied => new CounterCatalogOutcome(applied, edit.ProductUid, ""),
            CatalogEditVerdict.BarcodeTaken => new CounterCatalogOutcome(
                CounterCatalogVerdict.CodeTaken, edit.ProductUid, edit.ConflictingProductName),
            CatalogEditVerdict.MandatoryFieldMissing => new CounterCatalogOutcome(
                CounterCatalogVerdict.MandatoryFieldMissing, Guid.Empty, ""),
            CatalogEditVerdict.UnknownUnit => new CounterCatalogOutcome(CounterCatalogVerdict.UnknownUnit, Guid.Empty, ""),
            CatalogEditVerdict.UnknownProduct => new CounterCatalogOutcome(
                CounterCatalogVerdict.UnknownProduct, Guid.Empty, ""),
            CatalogEditVerdict.ProductLimitReached => new CounterCatalogOutcome(
                CounterCatalogVerdict.ProductLimitReached, Guid.Empty, ""),
            _ => new CounterCatalogOutcome(CounterCatalogVerdict.Failed, Guid.Empty, ""),
        };
    }
}
