using System.Security.Cryptography;
using System.Text;
using TalroVia.Core.Editions;

using TalroVia.Application.Interchange.Products;
namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// The create-and-assign stage of a bulk edit. A category cell in the edit file names a path
/// of one or two segments; a segment that does not exist yet is created by the apply.
/// <see cref="ProvisionalFor"/> gives each new category a deterministic provisional
/// <see cref="Guid"/>, keyed by its folded name.
/// </summary>
/// <remarks>
/// Separators are carets (`›`, with `>` accepted as well). A name that already exists
/// elsewhere in the shop, or is pending under another parent in the same batch, is refused.
/// </remarks>
[EditionFeature(Feature.Products)]
public static class BulkEditNewCategories
{
    private const string DisplaySeparator = " › ";

    /// <summary>Entity marker: eight ASCII bytes that cannot start a UUIDv7 (its version nibble is 7).</summary>
    private static readonly byte[] Marker = "SELLYCAT"u8.ToArray();

    /// <summary>
    /// The provisional uid a category named <paramref name="ownName"/> gets, identically in
    /// the edit artefact and the apply. <paramref name="ownName"/> is the path's own
    /// (leaf) name, as typed.
    /// </summary>
    public static Guid ProvisionalFor(string ownName)
    {
        // The same folded name always yields the same uid, so the preview artefact and the apply
        // agree without storing a mapping.
        ArgumentNullException.ThrowIfNull(ownName);
        // The folded form, so case or spacing in the typed name never changes which
        // entity a row describes.
        byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(ImportText.Fold(ownName)));
        byte[] bytes = new byte[16];
        // Bytes 0-7 are always the marker, which is what IsProvisional tests.
        Marker.CopyTo(bytes, 0);
        // Only the first 8 bytes of the folded name's SHA-256 fill the tail, so two names
        // colliding on those 8 bytes would share one provisional uid.
        Array.Copy(key, 0, bytes, 8, 8);
        return new Guid(bytes);
    }

    /// <summary>True when <paramref name="uid"/> is a provisional uid this module mints.</summary>
    public static bool IsProvisional(Guid uid)
    {
        // Only the marker prefix is compared; the hashed tail is never checked, so any uid
        // starting with these 8 bytes counts as provisional.
        byte[] bytes = uid.ToByteArray();
        for (int i = 0; i < Marker.Length; i++)
        {
            if (bytes[i] != Marker[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>True when the value holds a provisional uid (the plan creates and assigns it).</summary>
    public static bool HoldsProvisional(BulkEditValue value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return value.Kind == BulkEditValueKind.Reference && value.Reference is { } uid && IsProvisional(uid);
    }

    /// <summary>True when the value assigns to a category the plan itself creates.</summary>
    public static bool IsPending(BulkEditValue value)
    {
        // A provisional reference with blank Text is not pending: the label is what Plan re-splits
        // to rebuild the path.
        return HoldsProvisional(value) && !string.IsNullOrWhiteSpace(value.Text);
    }

    /// <summary>
    /// The after-value for a category cell holding <paramref name="path"/> as typed: its
    /// provisional reference with the typed path as its label, or a cleared reference for a
    /// blank cell.
    /// </summary>
    public static BulkEditValue ValueOf(string path)
    {
        // A blank or separator-only cell gives zero segments and clears the reference instead of
        // minting a uid.
        List<string> segments = Segments(path);
        return segments.Count == 0
            ? BulkEditValue.OfReference(null)
            : new BulkEditValue
            {
                Kind = BulkEditValueKind.Reference,
                Reference = ProvisionalFor(segments[^1]),
                Text = Display(segments)
            };
    }

    /// <summary>The typed path in display form, for the preview (empty for a blank cell).</summary>
    public static string DisplayOf(string path) => Display(Segments(path));

    /// <summary>The shop's live categories with their parents resolved, the input of <see cref="Resolve"/> and <see cref="Plan"/>.</summary>
    public static IReadOnlyList<BulkEditShopCategory> ShopFrom(IReadOnlyList<BulkEditChoice> choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        // Keys are the folded, '>'-joined full title, so a child's parent is found by its folded
        // title prefix.
        Dictionary<string, Guid> uidOf = new(StringComparer.Ordinal);
        foreach (BulkEditChoice choice in choices)
        {
            if (choice.Uid is { } uid)
            {
                // A later choice with the same folded title overwrites an earlier one, so the last
                // one wins as parent.
                uidOf[ImportText.Fold(string.Join('>', Segments(choice.Title)))] = uid;
            }
        }

        List<BulkEditShopCategory> result = [];
        foreach (BulkEditChoice choice in choices)
        {
            if (choice.Uid is not { } uid)
            {
                continue;
            }

            List<string> segments = Segments(choice.Title);
            if (segments.Count == 0)
            {
                continue;
            }

            // A parent title absent from the choices leaves ParentUid null, which makes the
            // category look like a root to Resolve and Plan.
            Guid? parent = segments.Count > 1
                && uidOf.TryGetValue(ImportText.Fold(string.Join('>', segments.Take(segments.Count - 1))), out Guid parentUid)
                    ? parentUid
                    : null;
            // IsArchived is always false here, as only live choices are passed in.
            result.Add(new BulkEditShopCategory(uid, segments[^1], parent, false));
        }

        return result;
    }

    /// <summary>
    /// The candidate category sheet's offers: the shop's paths and the batch's pending paths
    /// combined by <see cref="SheetCategories.NewOffers"/>, in display form.
    /// </summary>
    public static IReadOnlyList<string> Offers(IReadOnlyList<BulkEditChoice> shopChoices, IEnumerable<string> pendingPaths)
    {
        ArgumentNullException.ThrowIfNull(shopChoices);
        ArgumentNullException.ThrowIfNull(pendingPaths);
        IReadOnlyList<string> offers = SheetCategories.NewOffers(
            shopChoices.Select(choice => Canon(choice.Title)),
            pendingPaths.Select(Canon));
        // Offers come back in canonical '>' form and are re-split so the sheet shows the " › "
        // separator.
        return [.. offers.Select(offer => Display(Segments(offer)))];
    }

    /// <summary>
    /// The path claim as the edit workbook means it: a blank cell keeps the product; an
    /// existing category is an existing entity; otherwise a path of at most two segments
    /// (root and leaf) names a new category. Longer paths are refused as too deep, and so is a
    /// path whose leaf already names a category elsewhere or is pending under another parent.
    /// </summary>
    public static BulkEditCategoryText Resolve(string typed, IReadOnlyList<BulkEditShopCategory> shop, IEnumerable<string> pendingPaths)
    {
        ArgumentNullException.ThrowIfNull(typed);
        ArgumentNullException.ThrowIfNull(shop);
        ArgumentNullException.ThrowIfNull(pendingPaths);
        List<string> segments = Segments(typed);
        if (segments.Count == 0)
        {
            return new BulkEditCategoryText(BulkEditCategoryTextKind.Empty, null, null, null);
        }

        // Depth is checked before any lookup, so a three-segment path is refused even if every
        // segment exists.
        if (segments.Count > 2)
        {
            return Refused(BulkEditRefusalReason.NewCategoryTooDeep);
        }

        ILookup<string, BulkEditShopCategory> byName = shop
            .ToLookup(category => ImportText.Fold(category.Name));
        string leaf = ImportText.Fold(segments[^1]);
        BulkEditShopCategory[] named = byName[leaf].ToArray();
        string? creationParentName = null;

        // A single segment names an existing entity on its own, at any depth.
        if (segments.Count == 1 && named.Length > 0)
        {
            BulkEditShopCategory[] live = named.Where(category => !category.IsArchived).ToArray();
            return live.Length == 1
                ? new BulkEditCategoryText(BulkEditCategoryTextKind.Existing, live[0].Uid, null, null)
                : Refused(live.Length == 0 ? BulkEditRefusalReason.NewCategoryArchived : BulkEditRefusalReason.NewCategoryNameTaken);
        }

        // Two segments: the first names the root parent, the second the leaf under it.
        if (segments.Count > 1)
        {
            string parent = ImportText.Fold(segments[0]);
            // A leaf folding to the same text as its parent would put one name on two paths, so it
            // is refused as taken.
            if (parent == leaf)
            {
                return Refused(BulkEditRefusalReason.NewCategoryNameTaken);
            }

            BulkEditShopCategory[] parents = byName[parent].ToArray();
            if (parents.Length > 0)
            {
                // Only a live root may parent a new category; a matching child would make the new
                // one a third level.
                BulkEditShopCategory? root = parents.FirstOrDefault(category => category.ParentUid is null && !category.IsArchived);
                if (root is null)
                {
                    // An archived root gives Archived; a name found only as a child gives TooDeep.
                    return Refused(parents.Any(category => category.ParentUid is null)
                        ? BulkEditRefusalReason.NewCategoryArchived
                        : BulkEditRefusalReason.NewCategoryTooDeep);
                }

                // An existing category under that root with the typed leaf is reused, not created.
                BulkEditShopCategory? direct = named.FirstOrDefault(category => category.ParentUid == root.Uid);
                if (direct is not null)
                {
                    return direct.IsArchived
                        ? Refused(BulkEditRefusalReason.NewCategoryArchived)
                        : new BulkEditCategoryText(BulkEditCategoryTextKind.Existing, direct.Uid, null, null);
                }

                // The leaf exists under some other parent, so a new one here would duplicate a
                // shop name.
                if (named.Length > 0)
                {
                    return Refused(named.All(category => category.IsArchived)
                        ? BulkEditRefusalReason.NewCategoryArchived
                        : BulkEditRefusalReason.NewCategoryNameTaken);
                }

                // The shop's own spelling of the root wins over the typed spelling.
                creationParentName = root.Name;
            }
            else if (named.Length > 0)
            {
                return Refused(named.All(category => category.IsArchived)
                    ? BulkEditRefusalReason.NewCategoryArchived
                    : BulkEditRefusalReason.NewCategoryNameTaken);
            }
        }

        // The batch's pending paths and this one decide the spelling and parent of each name.
        List<string> pending = pendingPaths.Select(Canon).ToList();
        // The typed path is added last so the vocabulary also knows this row's parent and
        // spelling.
        CategoryVocabulary vocabulary = CategoryVocabulary.FromTexts([.. pending, string.Join('>', segments)]);
        string ownName = segments[^1];
        // A single new segment may still get a parent when another pending path places it under
        // one.
        string? parentName = segments.Count > 1
            ? creationParentName ?? segments[0]
            : vocabulary.TryParentOf(leaf, out string? typedParent)
                ? typedParent
                : null;
        if (parentName is not null)
        {
            string parentKey = ImportText.Fold(parentName);
            // One name is one path: a name pending under another parent is a duplicate.
            if (vocabulary.TryParentOf(leaf, out string? claimed) && ImportText.Fold(claimed) != parentKey)
            {
                return Refused(BulkEditRefusalReason.NewCategoryNameTaken);
            }

            // Only for typed, not shop, parents: a pending parent that has a parent of its own
            // would make three levels.
            if (creationParentName is null && vocabulary.TryParentOf(parentKey, out _))
            {
                // The parent itself has a parent: the new category would be too deep.
                return Refused(BulkEditRefusalReason.NewCategoryTooDeep);
            }
        }

        // With a shop root the root name is kept as the shop spells it; the other segments take
        // the batch's spelling.
        string[] key = parentName is null ? [Spell(ownName)] : [creationParentName ?? Spell(parentName), Spell(ownName)];
        string newPath = Display(key);
        // Any pending path ending on the same folded leaf must fold to exactly this path,
        // otherwise the name is taken twice.
        foreach (string path in pending)
        {
            List<string> claim = Segments(path);
            if (claim.Count == 0 || ImportText.Fold(claim[^1]) != leaf)
            {
                continue;
            }

            // Only the same path is one entity: a different path ending on the same name
            // is a duplicate and a refusal.
            if (string.Join('>', claim.Select(ImportText.Fold))
                != string.Join('>', key.Select(ImportText.Fold)))
            {
                return Refused(BulkEditRefusalReason.NewCategoryNameTaken);
            }
        }

        return new BulkEditCategoryText(BulkEditCategoryTextKind.New, null, newPath, null);

        string Spell(string name) => vocabulary.Spell(name);
    }

    /// <summary>The creation plan and the refused rows of <paramref name="changes"/>; the preview's account and the apply's request.</summary>
    public static BulkEditNewCategoryPlan Plan(IEnumerable<BulkEditChange> changes, IReadOnlyList<BulkEditShopCategory> shop)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentNullException.ThrowIfNull(shop);
        ILookup<string, BulkEditShopCategory> byName = shop
            .ToLookup(category => ImportText.Fold(category.Name));
        List<Entry> entries = [];
        // Keyed by folded leaf; it holds both leaves and the implicit parents created for
        // two-segment paths.
        Dictionary<string, Entry> byLeaf = new(StringComparer.Ordinal);
        List<(BulkEditChange Change, Entry? Entry, BulkEditRefusalReason? Refusal)> rows = [];

        foreach (BulkEditChange change in changes)
        {
            // Rows that assign an existing category, or other columns, are not part of the
            // creation plan.
            if (change.Key.Column != BulkEditColumn.Category || !IsPending(change.After))
            {
                continue;
            }

            List<string> segments = Segments(change.After.Text);
            // The reference must match the uid its own label produces; an edited label or uid no
            // longer identifies an entity and is refused as unknown.
            if (segments.Count is 0 or > 2 || ProvisionalFor(segments[^1]) != change.After.Reference)
            {
                rows.Add((change, null, segments.Count > 2
                    ? BulkEditRefusalReason.NewCategoryTooDeep
                    : BulkEditRefusalReason.UnknownReference));
                continue;
            }

            string leaf = ImportText.Fold(segments[^1]);
            string pathKey = string.Join('>', segments.Select(ImportText.Fold));
            // A repeat of a seen leaf shares the first entry's refusal when the path matches, and
            // is taken when not; a matching row's product counts toward that entry.
            if (byLeaf.TryGetValue(leaf, out Entry? seen))
            {
                bool samePath = seen.PathKey == pathKey;
                rows.Add((change, samePath ? seen : null, samePath ? seen.Refusal : BulkEditRefusalReason.NewCategoryNameTaken));
                if (samePath)
                {
                    seen.Direct.Add(change.ProductUid);
                }

                continue;
            }

            Entry? parent = null;
            Guid? existingParentUid = null;
            BulkEditRefusalReason? refusal = null;
            // A leaf already in the shop is refused before its parent is looked at, unlike
            // Resolve's reuse under a root, since a pending value only names plan-created
            // categories.
            if (byName[leaf].Any())
            {
                refusal = byName[leaf].Any(category => !category.IsArchived)
                    ? BulkEditRefusalReason.NewCategoryNameTaken
                    : BulkEditRefusalReason.NewCategoryArchived;
            }
            else if (segments.Count == 2)
            {
                string parentKey = ImportText.Fold(segments[0]);
                BulkEditShopCategory[] parents = byName[parentKey].ToArray();
                if (parentKey == leaf)
                {
                    refusal = BulkEditRefusalReason.NewCategoryNameTaken;
                }
                else if (parents.Length > 0)
                {
                    BulkEditShopCategory? root = parents.FirstOrDefault(category => category.ParentUid is null && !category.IsArchived);
                    if (root is null)
                    {
                        refusal = parents.Any(category => category.ParentUid is null)
                            ? BulkEditRefusalReason.NewCategoryArchived
                            : BulkEditRefusalReason.NewCategoryTooDeep;
                    }
                    else
                    {
                        existingParentUid = root.Uid;
                    }
                }
                else if (byLeaf.TryGetValue(parentKey, out Entry? pendingParent))
                {
                    // A pending parent with its own parent would push this leaf to a third level.
                    if (pendingParent.ParentName is not null)
                    {
                        refusal = BulkEditRefusalReason.NewCategoryTooDeep;
                    }
                    else
                    {
                        parent = pendingParent;
                        // A child inherits its pending parent's refusal, so one refused parent
                        // refuses its rows too.
                        refusal = pendingParent.Refusal;
                    }
                }
                else
                {
                    // A parent named only as a path's first segment is planned as its own root
                    // entry; it has no direct products until a row names it alone.
                    parent = new Entry(ProvisionalFor(segments[0]), segments[0], null, null, parentKey);
                    byLeaf[parentKey] = parent;
                    entries.Add(parent);
                }
            }

            // Order of preference: the pending parent's spelling, then the shop root's name, then
            // the typed segment.
            string? parentName = segments.Count == 2
                ? parent?.Name ?? ParentNameOf(shop, existingParentUid) ?? segments[0]
                : null;
            Entry entry = new(change.After.Reference!.Value, segments[^1], parentName, existingParentUid, pathKey)
            {
                Refusal = refusal,
                Parent = parent
            };
            entry.Direct.Add(change.ProductUid);
            parent?.Under.Add(entry);
            byLeaf[leaf] = entry;
            entries.Add(entry);
            rows.Add((change, entry, refusal));
        }

        List<BulkEditRefusal> refusals = [];
        foreach ((BulkEditChange change, Entry? entry, BulkEditRefusalReason? refusal) in rows)
        {
            if (refusal is { } reason)
            {
                refusals.Add(new BulkEditRefusal(change.ProductUid, change.Key, reason, null, null, null));
            }
            else if (entry is null)
            {
                refusals.Add(new BulkEditRefusal(change.ProductUid, change.Key, BulkEditRefusalReason.UnknownReference, null, null, null));
            }
        }

        List<BulkEditNewCategory> created = [];
        foreach (Entry entry in entries)
        {
            // Refused entries and the children of refused parents are left out of the plan, though
            // their rows are still listed as refusals.
            if (entry.Refusal is not null || entry.Parent is { Refusal: not null })
            {
                continue;
            }

            // A parent counts its own products plus those of its direct children, each product
            // once; e.g. parent rows {p1}, child rows {p1, p2} gives 2.
            HashSet<Guid> affected = [.. entry.Direct, .. entry.Under.SelectMany(child => child.Direct)];
            created.Add(new BulkEditNewCategory(
                entry.ProvisionalUid,
                entry.Name,
                entry.ParentName,
                entry.ExistingParentUid,
                entry.ParentName is null ? entry.Name : Display([entry.ParentName, entry.Name]),
                affected.Count));
        }

        return new BulkEditNewCategoryPlan(created, refusals);
    }

    private static List<string> Segments(string path) => CategoryPaths.Split((path ?? string.Empty).Replace('›', '>'));

    private static string Canon(string path) => string.Join('>', Segments(path));

    private static string Display(IEnumerable<string> segments) => string.Join(DisplaySeparator, segments);

    private static BulkEditCategoryText Refused(BulkEditRefusalReason reason) => new(BulkEditCategoryTextKind.Refused, null, null, reason);

    private static string? ParentNameOf(IReadOnlyList<BulkEditShopCategory> shop, Guid? uid) =>
        uid is { } parent ? shop.FirstOrDefault(category => category.Uid == parent)?.Name : null;

    /// <summary>One new category the plan has seen so far: the name it would have, its provisional identity, and its position in the batch.</summary>
    private sealed class Entry(Guid provisionalUid, string name, string? parentName, Guid? existingParentUid, string pathKey)
    {
        public Guid ProvisionalUid { get; } = provisionalUid;

        public string Name { get; } = name;

        public string? ParentName { get; } = parentName;

        public Guid? ExistingParentUid { get; } = existingParentUid;

        public string PathKey { get; } = pathKey;

        public BulkEditRefusalReason? Refusal { get; set; }

        public HashSet<Guid> Direct { get; } = new();

        public List<Entry> Under { get; } = new();

        public Entry? Parent { get; set; }
    }
}
