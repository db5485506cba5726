namespace TalroVia.Application.Interchange.Products;

using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Security;

/// <summary>
/// The category names a sheet spells, and the parent each two-level path
/// settles for its child.
/// </summary>
/// <remarks>
/// Each folded name keeps the first spelling seen. A two-level path assigns a
/// parent only when neither segment already has one, the segments differ and
/// the child is not already someone's parent, so the first pairing wins.
/// </remarks>
[EditionFeature(Feature.ProductImportExport)]
internal sealed class CategoryVocabulary
{
    /// <summary>
    /// This maps each folded segment to the first spelling the sheet used for it.
    /// </summary>
    private readonly Dictionary<string, string> spelling = new(StringComparer.Ordinal);
    /// <summary>
    /// This maps a folded child to its folded parent; each child has at most one parent.
    /// </summary>
    private readonly Dictionary<string, string> parentOf = new(StringComparer.Ordinal);
    /// <summary>
    /// These are the folded names that already serve as a parent, so none of them can later become
    /// a child.
    /// </summary>
    private readonly HashSet<string> parents = new(StringComparer.Ordinal);

    private CategoryVocabulary()
    {
    }

    /// <summary>
    /// Builds the vocabulary over every typed category text, in order.
    /// </summary>
    internal static CategoryVocabulary FromTexts(IEnumerable<string> categoryTexts)
    {
        ArgumentNullException.ThrowIfNull(categoryTexts);
        CategoryVocabulary vocabulary = new();
        foreach (string? text in categoryTexts)
        {
            // Blank or null text is split as empty; every segment of any depth still teaches its
            // spelling.
            List<string> segments = CategoryPaths.Split(text ?? string.Empty);
            foreach (string segment in segments)
            {
                // TryAdd keeps the first spelling, so "Drinks" typed before "DRINKS" stays
                // "Drinks".
                vocabulary.spelling.TryAdd(ImportText.Fold(segment), segment);
            }

            // Only two-level paths set a parent; single names and deeper paths only contribute
            // spellings.
            if (segments.Count == 2)
            {
                string parentKey = ImportText.Fold(segments[0]);
                string childKey = ImportText.Fold(segments[1]);
                // This rejects self-parenting, any second parent, a parent that is itself a child,
                // and a child that is already a parent, which keeps the hierarchy at exactly two
                // levels.
                if (parentKey != childKey
                    && !vocabulary.parentOf.ContainsKey(childKey)
                    && !vocabulary.parentOf.ContainsKey(parentKey)
                    && !vocabulary.parents.Contains(childKey))
                {
                    vocabulary.parentOf[childKey] = parentKey;
                    vocabulary.parents.Add(parentKey);
                }
            }
        }

        return vocabulary;
    }

    /// <summary>
    /// The sheet's first spelling of <paramref name="segment"/>, or the
    /// segment itself when the sheet never spelled it.
    /// </summary>
    internal string Spell(string segment) =>
        spelling.TryGetValue(ImportText.Fold(segment), out string? spelled) ? spelled : segment;

    /// <summary>
    /// The spelled parent settled for the folded <paramref name="childKey"/>.
    /// </summary>
    internal bool TryParentOf(string childKey, out string parentName)
    {
        if (parentOf.TryGetValue(childKey, out string? parentKey))
        {
            // A lookup miss cannot happen here, because every parentKey was also stored in
            // spelling when its path was read.
            parentName = spelling[parentKey];
            return true;
        }

        parentName = string.Empty;
        return false;
    }
}

/// <summary>
/// The one step of the import that is allowed to CREATE shop categories when it
/// replaces a register: the distinct category paths the prepared import would
/// resolve that the shop does not already have.
/// </summary>
/// <remarks>
/// The importer knows which <i>new</i> categories a sheet wants before anything
/// is written — that is what makes "create categories on import?" a question
/// instead of a surprise.
/// </remarks>
[EditionFeature(Feature.ProductImportExport)]
public static class SheetCategories
{
    /// <summary>
    /// The create-offers for a prepared import: the distinct categories its
    /// rows resolve that the shop does not already have, one form of each, as
    /// full paths in first-seen order.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="typedTexts"/> is the workbook's category cells
    /// verbatim; blank cells are ignored. The vocabulary they teach is built
    /// over every path typed, including the ones the shop already has.
    /// </para>
    /// <para>
    /// A name the shop already has keeps the shop's spelling; any other name
    /// keeps the sheet's first spelling of it.
    /// </para>
    /// </remarks>
    public static IReadOnlyList<string> NewOffers(
        IEnumerable<string> shopCategories, IEnumerable<string> typedTexts)
    {
        ArgumentNullException.ThrowIfNull(shopCategories);
        ArgumentNullException.ThrowIfNull(typedTexts);
        HashSet<string> shopPathKeys = new(StringComparer.Ordinal);
        HashSet<string> shopNames = new(StringComparer.Ordinal);

        // Every shop name's own spelling wins over the sheet's spelling of
        // that same name, so a new path related to a shop category books
        // under the shop's spelling, not a reformat of it.
        Dictionary<string, string> shopSpelling = new(StringComparer.Ordinal);
        // Each shop path is recorded whole for exact-path checks, and by its segments for name
        // checks.
        foreach (string shopCategory in shopCategories)
        {
            List<string> layout = CategoryPaths.Split(shopCategory);
            shopPathKeys.Add(CategoryPaths.KeyOf(layout));
            foreach (string segment in layout)
            {
                string key = ImportText.Fold(segment);
                shopNames.Add(key);
                shopSpelling.TryAdd(key, segment);
            }
        }

        // Blank cells are dropped before the vocabulary is built, so they neither teach spellings
        // nor produce offers.
        List<string> typedPaths = [.. typedTexts.Where(text => !string.IsNullOrWhiteSpace(text))];
        CategoryVocabulary vocabulary = CategoryVocabulary.FromTexts(typedPaths);

        List<string> offers = [];
        HashSet<string> offered = new(StringComparer.Ordinal);

        // Offers a path once, unless the shop already has it.
        void offer(string title)
        {
            // The key is the folded form of the whole path, so case and spacing variants are
            // offered only once; an empty key is never offered.
            string key = CategoryPaths.KeyOf(CategoryPaths.Split(title));
            if (key.Length > 0 && !shopPathKeys.Contains(key) && offered.Add(key))
            {
                offers.Add(title);
            }
        }

        // A shop spelling takes precedence over the sheet's first spelling, which in turn takes
        // precedence over the text as typed.
        string name(string text) => shopSpelling.TryGetValue(ImportText.Fold(text), out string? shopName)
            ? shopName
            : vocabulary.Spell(text);

        // A top-level path no row relates: its one real form.
        void offerWhole(string text) => offer(name(text));

        // A child under the spelling of its parent, creating the parent when
        // the shop is missing that too.
        void offerRelated(string parent, string child)
        {
            string parentName = name(parent);
            // The parent is offered on its own first, so it comes before its child in the output
            // list.
            if (!shopNames.Contains(ImportText.Fold(parent)))
            {
                offer(parentName);
            }

            // A child whose name the shop already has is not offered, even when it sits under a
            // different parent there.
            if (!shopNames.Contains(ImportText.Fold(child)))
            {
                offer(CategoryPaths.Join([parentName, name(child)]));
            }
        }

        foreach (string typed in typedPaths)
        {
            List<string> parts = CategoryPaths.Split(typed);

            // Two-level `parent, child` pair: offered only when it is the
            // pairing the vocabulary settled on for that child.
            if (parts.Count == 2)
            {
                // A pair that conflicts with the settled pairing (for example a later "B, C" after
                // "A, C") produces no offer at all.
                if (vocabulary.TryParentOf(ImportText.Fold(parts[1]), out string? parent)
                    && ImportText.Fold(parent) == ImportText.Fold(parts[0]))
                {
                    offerRelated(parent, parts[1]);
                }

                continue;
            }

            // Paths of three or more levels are never offered.
            if (parts.Count != 1)
            {
                continue;
            }

            string folded = ImportText.Fold(parts[0]);

            // A name the shop already has needs nothing.
            if (shopNames.Contains(folded))
            {
                // This check is by name, so a shop name at any level suppresses the single-name
                // offer.
                continue;
            }

            // A new name attaches under its parent on one path; on none it is
            // a top-level node — how a one-column sheet creates a flat store.
            if (vocabulary.TryParentOf(folded, out string? parentOnPath))
            {
                // A single name that appears elsewhere as a pair's child is offered under that
                // parent, not at top level.
                offerRelated(parentOnPath, parts[0]);
            }
            else
            {
                offerWhole(parts[0]);
            }
        }

        return offers;
    }
}
