/*
 * Builds one add plan from the Library and hands it to the shared adder as a single act. The plan
 * comes either from every item matching a filter or from an explicit list of picks. Client-role
 * branches are turned away first. Each selection is then walked: discontinued rows and option rows
 * are dropped, families are cut down to their addable options, and filter-path items beyond the
 * cap are counted rather than added. The adder's outcome is returned, with the cap figures stamped
 * on when the filter path ran past it.
 */
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Every matching family that is not yet in the shop, up to the cap — chosen in ONE act rather than done one
/// after another.
/// </summary>
[EditionFeature(Feature.Library)]
public sealed class AddAllFromLibraryOperation(
    LibraryAdder adder,
    LibrarySearch library,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid,
    BranchRoleSource? role)
    : GuardedOperation<AddAllFromLibraryRequest, AddFromLibraryOutcome>(audit, branchUid, registerUid)
{
    /// <summary>
    /// On the filter path, items beyond this count are tallied in past. On the pick path, a list
    /// larger than this is refused outright with TooMany.
    /// </summary>
    private const int MaximumItems = 1000;

    /// <summary>
    /// Needs product-create permission and is blocked while locked; refusals are audited against
    /// the import record type.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ProductCreate;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.ImportRecord;

    protected override async Task<AddFromLibraryOutcome> ExecuteAsync(
        UserActor actor, AddAllFromLibraryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The role is read before the Library is touched, so a Client branch gets NotMainComputer
        // with every count zero.
        if (role is not null && await role(cancellationToken).ConfigureAwait(false) == BranchRole.Client)
        {
            return new AddFromLibraryOutcome(AddFromLibraryVerdict.NotMainComputer,
                Array.Empty<AddLibraryRefusal>(), null, 0, 0, 0, 0, Array.Empty<AddedLibraryItem>(),
                AdjustmentVerdict.RefusedNothingToMove, 0L, false, 0, 0, 0);
        }

        // Chosen rows are checked against IsInShop up front, so the refusals come first and explain
        // themselves rather than every one refusing on re-entry.
        var items = new List<AddLibraryItem>();
        var serialTracked = new HashSet<Guid>();
        var skipped = 0;
        // Once past is nonzero, every later addable item is counted too, so the list stops at
        // exactly the first MaximumItems.
        var past = 0;
        // An empty Levels is treated the same as none, so null is passed on to items and options.
        var levels = request.Levels is { IsEmpty: false } ? request.Levels : null;

        // The filter path yields every match with no option restriction. The pick path resolves
        // each uid and drops unknown items and those already in the shop before the loop.
        var selections = request.Selected is null
            ? library.AllMatching(request.Filter).Select(item => (item, OptionUids: (IReadOnlyList<Guid>?)null))
            : request.Selected.Select(pick => (item: library.Find(pick.ItemUid), pick.OptionUids))
                .Where(pick => pick.item is not null && !library.IsInShop(pick.item!))
                .Select(pick => (pick.item!, pick.OptionUids));

        foreach (var (item, chosen) in selections)
        {
            // Cancelling mid-walk returns Stopped with only the skipped count so far; nothing is
            // handed to the adder.
            if (cancellationToken.IsCancellationRequested)
            {
                return new AddFromLibraryOutcome(AddFromLibraryVerdict.Stopped, Array.Empty<AddLibraryRefusal>(),
                    null, 0, 0, skipped, 0, Array.Empty<AddedLibraryItem>(), AdjustmentVerdict.RefusedNothingToMove,
                    0L, true, 0, 0, 0);
            }

            if (item.Discontinued)
            {
                continue;
            }

            // An option row arrives through its own choice only — never here.
            if (item.ParentUid is not null)
            {
                continue;
            }

            if (item.IsFamily)
            {
                // A null choice means every addable option of the family; otherwise only the
                // listed option uids are kept.
                var only = chosen is null ? null : chosen.ToHashSet();
                var options = library.OptionsOf(item.Uid).Where(option => !option.Discontinued
                    && !library.IsInShop(option)).Where(option => only is null || only.Contains(option.Uid))
                    .Select(option => new AddLibraryOption(
                        option.Uid, option.PriceHint ?? 0m, option.MrpHint, null, null, null, levels))
                    .ToArray();

                // A family with no option left to add counts as skipped, like a single item
                // already in the shop.
                if (options.Length == 0)
                {
                    skipped++;
                    continue;
                }

                // With 1000 items already listed, items.Count + 1 is 1001, which exceeds 1000, so
                // this and every later item go to past. Picks bypass this check and are measured
                // after the loop.
                if (request.Selected is null && (past > 0 || items.Count + 1 > MaximumItems))
                {
                    past++;
                    continue;
                }

                // The family header carries a zero price; each option's price comes from its
                // PriceHint, or 0 when it has none.
                items.Add(new AddLibraryItem(item.Uid, 0m, null, null, null, null, string.Empty,
                    null, options));
                serialTracked.UnionWith(options.Where(option =>
                {
                    if (item.SerialTracked)
                    {
                        return false;
                    }

                    var member = library.Find(option.ItemUid);
                    return !(member is not null && member.SerialTracked);
                }).Select(option => option.ItemUid));
            }
            else
            {
                // A single item already in the shop has nothing left to add, like an empty family.
                if (request.Selected is null && library.IsInShop(item))
                {
                    skipped++;
                    continue;
                }

                if (request.Selected is null && (past > 0 || items.Count + 1 > MaximumItems))
                {
                    past++;
                    continue;
                }

                items.Add(new AddLibraryItem(item.Uid, item.PriceHint ?? 0m, null, null, item.MrpHint, null, string.Empty,
                    null, null, levels));
                if (!item.SerialTracked)
                {
                    serialTracked.Add(item.Uid);
                }
            }
        }

        // With 1200 picks, the outcome reports a limit of 1000 and an excess of 200.
        if (request.Selected is not null && items.Count > MaximumItems)
        {
            return new AddFromLibraryOutcome(AddFromLibraryVerdict.TooMany, Array.Empty<AddLibraryRefusal>(),
                null, 0, 0, skipped, 0, Array.Empty<AddedLibraryItem>(), AdjustmentVerdict.RefusedNothingToMove,
                0L, false, MaximumItems, items.Count - MaximumItems, 0);
        }

        // Nothing left to add gives Refused, still carrying the skipped count.
        if (items.Count == 0)
        {
            return new AddFromLibraryOutcome(AddFromLibraryVerdict.Refused, Array.Empty<AddLibraryRefusal>(),
                null, 0, 0, skipped, 0, Array.Empty<AddedLibraryItem>(), AdjustmentVerdict.RefusedNothingToMove,
                0L, false, 0, 0, 0);
        }

        // This path goes through the same guard and the same adder as a single add.
        var adopted = await adder.AddAsync(actor, new AddPlan(items,
            request.Selected is null
                ? ImportRecordKind.AddAll
                : ImportRecordKind.AddFromLibrary,
            string.Empty, request.ClientKey, null, AllowNoPrice: true,
            Skipped: skipped, IncompleteItems: serialTracked, Progress: request.Progress,
            SkipAlreadyInShop: true), cancellationToken).ConfigureAwait(false);

        // The adder's outcome is returned unchanged unless the cap cut the filter path. In that
        // case a copy carries Limit and PastLimit.
        return past == 0 ? adopted : adopted with { Limit = MaximumItems, PastLimit = past };
    }
}
