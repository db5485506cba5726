using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Security;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The asked listing — a screenful of rows and what the screens state beside them. Counts are taken
/// over the whole filtered set, not the shown page. The bool results — <see cref="ShowsCost"/> and
/// <see cref="ShowsPta"/> — say which columns were left in: cost is blanked on the rows without the
/// cost permission, PTA is shown only where the country's <see cref="DeviceFactsPolicy"/> asks for it.
/// </summary>
[EditionFeature(Feature.Serials)]
public sealed record SerialListPage(
    IReadOnlyList<SerialListRow> Rows,
    int TotalRows,
    int PageIndex,
    int PageSize,
    SerialStateCounts Counts,
    bool ShowsCost,
    bool ShowsPta = false,
    IReadOnlyList<SerialUnitRef>? MatchingUnits = null);

/// <summary>
/// Every serial with its state, who holds it and when it arrived — the Serials screen's list when
/// "All" is picked (one <see cref="SerialState"/> to ask only that state's devices).
/// Inventory.view. Cost is added only when the caller also holds product.view_cost — absent
/// otherwise, never a literal zero. PTA (the sales approval — empty on rows of a country that keeps
/// no PTA) is one device's business fact, not a commercial concern, so it stays at inventory.view.
/// </summary>
[EditionFeature(Feature.Serials)]
public sealed class ViewSerialListOperation
    : GuardedOperation<SerialListRequest, SerialListPage>
{
    /// <summary>
    /// Ceiling on the catalogue matches passed through as keys; one more than this and none are
    /// passed.
    /// </summary>
    public const int MaximumNameMatches = 10_000;

    private readonly ISerialListSource source;
    private readonly ISearchCatalogueHost? catalogue;
    private readonly Func<string> country;

    /// <summary>
    /// branchUid and registerUid go to the base operation, which the shown code does not use
    /// further.
    /// </summary>
    public ViewSerialListOperation(
        ISerialListSource source,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        ISearchCatalogueHost? catalogue = null,
        Func<string>? country = null)
        : base(audit, branchUid, registerUid)
    {
        // The catalogue and country are optional, but a listing cannot be produced without a
        // source.
        ArgumentNullException.ThrowIfNull(source);
        this.source = source;
        this.catalogue = catalogue;
        // With no country supplied the country is the empty string, and that is what the PTA
        // policy is asked about.
        this.country = country ?? (() => string.Empty);
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// Even a read-only listing is refused while the register is locked.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<SerialListPage> ExecuteAsync(
        UserActor actor, SerialListRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // cost is product-side money, so the contract's gate decides — a shopkeeper without it sees
        // the serials, only the money is left out
        var showsCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // the typed term and the search catalogue's ranked matches scope the list by name
        var term = request.Search.Trim();
        // Ranks are looked up only when a catalogue was supplied, and the trimmed term is used so
        // stray spaces do not change the matches.
        var ranks = StockListComputation.NameRanks(term, catalogue?.Current);
        var page = source.Page(request with
        {
            Search = term,
            // past the budget the list scopes by the raw term alone
            NameMatches = ranks is { Count: <= MaximumNameMatches } ? [.. ranks.Keys] : null,
            PageSize = Math.Clamp(request.PageSize, 1, 200),
            PageIndex = Math.Max(request.PageIndex, 0),
            // PTA is the approval at the point of sale, joined to one country's vocabulary: only a
            // PTA country reads it — the filter passes through exactly there, so a non-PTA shop's
            // request never reaches the list with an answer it could not select
            PtaApproved = DeviceFactsPolicy.AsksForPta(country()) ? request.PtaApproved : null,
            PtaApprovedAnswers = DeviceFactsPolicy.AsksForPta(country())
                ? request.PtaApprovedAnswers : null,
        });
        // Masking happens after paging, so counts and totals still cover the rows whose cost is
        // hidden.
        var masked = page with
        {
            // without the gate the device's received cost and latest cost are omitted from the
            // output — shown as nothing at all, not a zero
            Rows = showsCost ? page.Rows : page.Rows.Select(row => row with
            {
                ReceivedCost = null,
                Cost = null,
                CostCarriedOver = false,
            }).ToArray(),
            ShowsCost = showsCost,
            // the shop-level fact, not a commercial one: it stays at inventory.view and only
            // countries that keep PTA fill it
            ShowsPta = DeviceFactsPolicy.AsksForPta(country()),
        };
        // The work is synchronous here; the task only satisfies the base contract.
        return Task.FromResult(masked);
    }
}

/// <summary>One device the serials list matched at the chosen depth, for a bulk action's confirm pill.</summary>
[EditionFeature(Feature.Serials)]
public sealed record SerialUnitRef(Guid SerialUid, Guid ProductUid);

/// <summary>The per-state counts over a filter's whole set — the numbers the state toggles carry.</summary>
[EditionFeature(Feature.Serials)]
public sealed record SerialStateCounts(
    int InStock, int Sold, int ToCheck, int WrittenOff = 0, int WithSupplier = 0,
    int ReturnedToSupplier = 0, int Incomplete = 0)
{
    /// <summary>
    /// Incomplete is carried as its own count but left out of Total, so Total is the sum of the six
    /// other states only.
    /// </summary>
    public int Total => InStock + Sold + ToCheck + WrittenOff + WithSupplier + ReturnedToSupplier;
}

/// <summary>One unit's whole book: its row, every movement it made, who sold it and when, and its warranty.</summary>
[EditionFeature(Feature.Serials)]
public sealed record SerialUnitHistory(
    SerialListRow Unit,
    IReadOnlyList<StockMovementRow> Movements,
    SerialSaleFacts? Sale,
    DateOnly? WarrantyEndsOn,
    bool ShowsCost);
