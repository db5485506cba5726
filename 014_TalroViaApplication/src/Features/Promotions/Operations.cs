using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Features.Promotions;

/// <summary>Creates or corrects one promotion.</summary>
[EditionFeature(Feature.OffersPromotions)]
public sealed class SavePromotionOperation(
    IPromotionStore store,
    Func<DateOnly> today,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid,
    BranchRoleSource? branchRole = null,
    IPromotionChangeSignal? signal = null) : GuardedOperation<SavePromotionRequest, SavePromotionOutcome>(
        audit, branchUid, registerUid, branchRole)
{
    private readonly IPromotionStore store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly Func<DateOnly> today = today ?? throw new ArgumentNullException(nameof(today));
    private readonly IPromotionChangeSignal? signal = signal;

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PromotionManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Promotion;

    /// <inheritdoc />
    protected override async Task<SavePromotionOutcome> ExecuteAsync(
        UserActor actor, SavePromotionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Checks that need neither the clock nor the database settle first.
        var shape = PromotionRules.Validate(request);
        // A shape failure returns before the clock is read or the store is touched, with the
        // caller's promotion id echoed back.
        if (shape is not null)
        {
            return SavePromotionOutcome.Of(shape.Value, request.PromotionUid);
        }
        // Cancellation is honoured only up to this point; once the save has started it runs
        // through to audit and signal.
        cancellationToken.ThrowIfCancellationRequested();

        // A stop carries no product scope, so any ids sent with it are dropped; duplicates are
        // removed so the store never sees one product twice, e.g. [a, b, a] becomes [a, b].
        var ids = request.Intent == PromotionSaveIntent.Stop
            ? []
            : (request.ProductUids ?? []).Distinct().ToArray();
        // Fields that do not belong to the chosen kind are zeroed or nulled here, so a discount
        // never stores a per-unit amount and a free-items promotion never stores a percentage.
        var write = new PromotionWrite(
            request.PromotionUid,
            request.Intent,
            request.Name?.Trim() ?? string.Empty,
            request.Description?.Trim() ?? string.Empty,
            request.Kind,
            request.Kind == PromotionKind.Percentage ? request.ScaledPercentage : 0,
            request.Kind == PromotionKind.Amount ? request.AmountPerUnit : null,
            request.StartsOn,
            request.EndsOn,
            ids,
            actor.UserUid,
            today(),
            PromotionConditions.Of(PromotionConditions.Named(request.DeviceConditions)));

        // The refusal check runs inside the store's save, against the promotion as it stood before
        // and whether it already has sales, so the decision and the write see the same state.
        var result = store.Save(write, (before, hasSales) => PromotionRules.Refuse(write, before, hasSales));

        if (result.Verdict == SavePromotionVerdict.Conflicts)
        {
            // Only the first ten conflicts travel back for display, while the full count is kept
            // so the screen can say how many more there are, e.g. 37 conflicts give ten rows and a
            // total of 37.
            return new SavePromotionOutcome(
                result.Verdict,
                request.PromotionUid,
                [.. result.Conflicts.Take(10)],
                result.Conflicts.Count);
        }

        if (result.Verdict != SavePromotionVerdict.Applied)
        {
            return SavePromotionOutcome.Of(result.Verdict, request.PromotionUid);
        }

        // An applied verdict without the written promotion breaks the store's contract, so it
        // fails loudly rather than auditing or signalling nothing.
        var promotion = result.After
            ?? throw new InvalidOperationException("An applied promotion save carries the promotion it wrote.");
        // A missing before-state marks a create, audited with no prior value; otherwise the prior
        // product count is recorded as the before-value.
        await AuditAsync(
                actor,
                result.Before is null ? AuditAction.PromotionCreated : AuditAction.PromotionEdited,
                AuditEntityType.Promotion,
                promotion.Uid,
                result.Before is null
                    ? AuditValue.Absent
                    : PromotionRules.Describe(result.Before, result.BeforeProducts.ToString(CultureInfo.InvariantCulture)),
                PromotionRules.Describe(promotion, string.Create(
                    CultureInfo.InvariantCulture,
                    $"{result.AfterProducts};+{result.Added}/-{result.Removed}")),
                CancellationToken.None)
            .ConfigureAwait(false);

        // Publish only what has been committed: a listener that wakes here re-reads a store that has
        // already been written.
        signal?.PromotionsChanged();

        // The id returned is the one the store wrote, which for a create is the new promotion's
        // rather than the request's.
        return SavePromotionOutcome.Of(SavePromotionVerdict.Applied, promotion.Uid);
    }
}

/// <summary>Opens one promotion so its window and word are corrected.</summary>
[EditionFeature(Feature.OffersPromotions)]
public sealed class DuplicatePromotionOperation(
    IPromotionStore store,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid) : GuardedOperation<Guid, PromotionSeed?>(audit, branchUid, registerUid)
{
    private readonly IPromotionStore store = store ?? throw new ArgumentNullException(nameof(store));

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PromotionManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Promotion;

    /// <inheritdoc />
    protected override Task<PromotionSeed?> ExecuteAsync(
        UserActor actor, Guid request, CancellationToken cancellationToken)
    {
        // An unknown id yields null rather than an error, so the screen can tell a vanished
        // promotion from a refusal.
        var source = store.Find(request);
        // The seed copies terms, scope and device conditions but not the start and end dates, so
        // the copy must be given a new window before it is saved.
        return Task.FromResult(source is null
            ? null
            : new PromotionSeed(
                source.Name,
                source.Description,
                source.Kind,
                source.ScaledPercentage,
                source.AmountPerUnit,
                store.ProductsOf(request),
                source.DeviceConditions));
    }
}

/// <summary>Reads one page of promotions for the management screen.</summary>
[EditionFeature(Feature.OffersPromotions)]
public sealed class ViewPromotionsOperation(
    IPromotionStore store,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid) : GuardedOperation<PromotionListQuery, PromotionListPage>(audit, branchUid, registerUid)
{
    private readonly IPromotionStore store = store ?? throw new ArgumentNullException(nameof(store));

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PromotionManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Promotion;

    /// <inheritdoc />
    protected override Task<PromotionListPage> ExecuteAsync(
        UserActor actor, PromotionListQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Paging is normalised before the store sees it: a null search becomes empty, a negative
        // page index becomes 0 and the page size is held between 1 and 50, e.g. a size of 200
        // reads 50 rows.
        return Task.FromResult(store.Page(request with
        {
            Search = request.Search ?? string.Empty,
            PageIndex = Math.Max(0, request.PageIndex),
            PageSize = Math.Clamp(request.PageSize, 1, 50),
        }));
    }
}

/// <summary>
/// Reads one promotion with its product scope and the sales and revenue it has given away.
/// </summary>
[EditionFeature(Feature.OffersPromotions)]
public sealed class ViewPromotionOperation(
    IPromotionStore store,
    IPromotionSalesSummary sales,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid) : GuardedOperation<Guid, PromotionDetail?>(audit, branchUid, registerUid)
{
    private readonly IPromotionStore store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly IPromotionSalesSummary sales = sales ?? throw new ArgumentNullException(nameof(sales));

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PromotionManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Promotion;

    /// <inheritdoc />
    protected override Task<PromotionDetail?> ExecuteAsync(
        UserActor actor, Guid request, CancellationToken cancellationToken)
    {
        var promotion = store.Find(request);
        // Products and sales are read only when the promotion exists; a missing id returns null
        // without touching the sales summary.
        return Task.FromResult(promotion is null
            ? null
            : new PromotionDetail(promotion, store.ProductsOf(request), sales.Read(request)));
    }
}

#pragma warning disable SA1402 // The finder types and their operations are one surface and are kept together so the
// product-picking screen sees the finder it calls beside the requests it builds.

/// <summary>Finds stock products for the promotion scope picker.</summary>
[EditionFeature(Feature.OffersPromotions)]
public sealed class FindPromotionProductsOperation(
    IPromotionProductFinder finder,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid) : GuardedOperation<PromotionFinderQuery, PromotionFinderPage>(audit, branchUid, registerUid)
{
    private readonly IPromotionProductFinder finder = finder ?? throw new ArgumentNullException(nameof(finder));

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PromotionManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Promotion;

    /// <inheritdoc />
    protected override Task<PromotionFinderPage> ExecuteAsync(
        UserActor actor, PromotionFinderQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return finder.FindAsync(request, cancellationToken);
    }
}

/// <summary>What a <see cref="ReadPromotionProductsOperation"/> call asks the store.</summary>
/// <remarks>
/// One operation rather than three: the panel reads the page, describes the chips and resolves a code through the same
/// guarded surface, and each of those is the same read of the same catalogue.
/// </remarks>
/// <param name="Kind">Which read this is.</param>
/// <param name="Query">The page to read; set only for a page read.</param>
/// <param name="Window">The period a pick is resulting into, so each row says what it would give away there.</param>
/// <param name="ProductUids">The products to describe; set only for a describe.</param>
/// <param name="Code">The barcode to resolve; set only for a code lookup.</param>
[EditionFeature(Feature.OffersPromotions)]
public sealed record PromotionFinderAsk(
    PromotionFinderAskKind Kind,
    PromotionFinderQuery? Query,
    PromotionWindow Window,
    IReadOnlyCollection<Guid>? ProductUids = null,
    string Code = "");

/// <summary>Reads the promotion product picker: a page, the chains behind chips, or a barcode's product.</summary>
[EditionFeature(Feature.OffersPromotions)]
public sealed class ReadPromotionProductsOperation(
    IPromotionProductFinder finder,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid) : GuardedOperation<PromotionFinderAsk, IReadOnlyList<PromotionProductRow>>(audit, branchUid, registerUid)
{
    private readonly IPromotionProductFinder finder = finder ?? throw new ArgumentNullException(nameof(finder));

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PromotionManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Promotion;

    /// <inheritdoc />
    protected override async Task<IReadOnlyList<PromotionProductRow>> ExecuteAsync(
        UserActor actor, PromotionFinderAsk request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Each kind needs its own input; when that input is absent the read returns an empty list
        // instead of throwing, so an incomplete ask from the panel shows nothing.
        switch (request.Kind)
        {
            case PromotionFinderAskKind.All:
            {
                var query = request.Query;
                return query is null
                    ? Array.Empty<PromotionProductRow>()
                    : await finder.FindAllAsync(query, cancellationToken).ConfigureAwait(false);
            }
            case PromotionFinderAskKind.Describe:
            {
                var ids = request.ProductUids;
                return ids is null
                    ? Array.Empty<PromotionProductRow>()
                    : await finder.DescribeAsync(ids, request.Window, cancellationToken).ConfigureAwait(false);
            }
            case PromotionFinderAskKind.Code:
            {
                // An empty code is never sent to the finder, and a code that matches no product
                // also comes back as an empty list.
                if (request.Code.Length > 0)
                {
                    var hit = await finder.FindByCodeAsync(request.Code, request.Window, cancellationToken)
                        .ConfigureAwait(false);
                    return hit is null ? Array.Empty<PromotionProductRow>() : [hit];
                }
                break;
            }
        }
        // Any kind not handled above, and an empty code, fall through to here.
        return Array.Empty<PromotionProductRow>();
    }
}

/// <summary>Offers and promotions, and the only way a screen changes one.</summary>
/// <param name="mode">The terminal rounding rule.</param>
/// <param name="save">Guarded create-and-correct.</param>
/// <param name="duplicate">Guarded open-for-correction.</param>
/// <param name="list">Guarded list read.</param>
/// <param name="view">Guarded detail read.</param>
/// <param name="find">Guarded product picker.</param>
/// <param name="readProducts">
/// Guarded reads of the product picker: a page, the chip chains, and a barcode lookup — one operation so each surface
/// gets the same guard the screen has.
/// </param>
/// <param name="today">The terminal's calendar date.</param>
[EditionFeature(Feature.OffersPromotions)]
public sealed class PromotionService(
    RoundingMode mode,
    Func<DateOnly> today,
    SavePromotionOperation save,
    DuplicatePromotionOperation duplicate,
    ViewPromotionsOperation list,
    ViewPromotionOperation view,
    FindPromotionProductsOperation find,
    ReadPromotionProductsOperation readProducts) : IPromotions
{
    /// <summary>
    /// The service keeps its own clock so the screen reads the same terminal date the save
    /// operation stamps onto a write.
    /// </summary>
    private readonly Func<DateOnly> today = today ?? throw new ArgumentNullException(nameof(today));

    /// <inheritdoc />
    public RoundingMode RoundingMode { get; } = mode;

    /// <inheritdoc />
    public GuardedOperation<SavePromotionRequest, SavePromotionOutcome> Save { get; } =
        save ?? throw new ArgumentNullException(nameof(save));

    /// <inheritdoc />
    public GuardedOperation<Guid, PromotionSeed?> Duplicate { get; } =
        duplicate ?? throw new ArgumentNullException(nameof(duplicate));

    /// <inheritdoc />
    public GuardedOperation<PromotionListQuery, PromotionListPage> List { get; } =
        list ?? throw new ArgumentNullException(nameof(list));

    /// <inheritdoc />
    public GuardedOperation<Guid, PromotionDetail?> View { get; } =
        view ?? throw new ArgumentNullException(nameof(view));

    /// <inheritdoc />
    public GuardedOperation<PromotionFinderQuery, PromotionFinderPage> Find { get; } =
        find ?? throw new ArgumentNullException(nameof(find));

    /// <inheritdoc />
    public GuardedOperation<PromotionFinderAsk, IReadOnlyList<PromotionProductRow>> ReadProducts { get; } =
        readProducts ?? throw new ArgumentNullException(nameof(readProducts));

    /// <inheritdoc />
    public DateOnly Today() => today();
}
