using System;
using System.Collections.Generic;
using System.Linq;

using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// The categories, brands, attributes, and attribute values an import *names but the shop
/// does not yet have*. Nothing here is written to the shop: it produces the <see cref="NewTaxonomy"/>
/// an apply hands to the commit.
///
/// Each table keeps folded-name indexes (for lookup) and an ordered list (for deterministic
/// iteration into the plan and, long-form, the provenance sheet). Category paths are matched
/// <em>folded</em> per segment: <c>Cosmetics&gt;Eye</c> and <c>cosmetics&gt;eye</c> are
/// the same folder, and the first-written spelling is the one kept, so an import never mints
/// a sibling that merely differs in case.
/// </summary>
[EditionFeature(Feature.LibraryEngine)]
internal sealed class TaxonomyRegistry
{
    private ImportSnapshot snapshot;
    /// <summary>The typed-spelling vocabulary; consulted for every segment, and for the home of a bare one.</summary>
    private CategoryVocabulary vocabulary;

    private readonly Dictionary<string, PlannedCategory> categoriesByName;
    private readonly List<PlannedCategory> categories;
    private readonly Dictionary<string, PlannedBrand> brandsByName;
    private readonly List<PlannedBrand> brands;
    private readonly Dictionary<string, PlannedAttribute> attributesByName;
    private readonly List<PlannedAttribute> attributes;
    private readonly Dictionary<string, PlannedValue> valuesByKey;
    private readonly List<PlannedValue> values;

    public TaxonomyRegistry(ImportSnapshot snapshot, CategoryVocabulary vocabulary = null)
    {
        this.snapshot = snapshot;
        this.vocabulary = vocabulary;
        // Every table is keyed by a folded name and compared ordinally, so two spellings that fold
        // alike share one entry and the first spelling seen is the one kept.
        categoriesByName = new Dictionary<string, PlannedCategory>(StringComparer.Ordinal);
        // Each list keeps entries in first-use order, the order the plan and the provenance sheet
        // read back; the dictionaries alone would not promise any order.
        categories = [];
        brandsByName = new Dictionary<string, PlannedBrand>(StringComparer.Ordinal);
        brands = [];
        attributesByName = new Dictionary<string, PlannedAttribute>(StringComparer.Ordinal);
        attributes = [];
        valuesByKey = new Dictionary<string, PlannedValue>(StringComparer.Ordinal);
        values = [];
    }

    // ---- categories -------------------------------------------------------

    /// <summary>Resolve a category coordinate (empty, one segment, or two).</summary>
    internal CategoryResolution ResolveCategory(string path)
    {
        // Only an empty path, one segment or two can resolve; three or more segments come back as
        // NameTaken and nothing is planned for them.
        var parts = CategoryPaths.Split(path);

        // Each segment is respelled through the vocabulary, when there is one.
        if (vocabulary != null)
        {
            for (var index = 0; index < parts.Count; index++)
            {
                // Respelling happens before any folding or lookup, so the vocabulary's spelling,
                // not the typed one, is the one a new category is planned under.
                parts[index] = vocabulary.Spell(parts[index]);
            }
        }

        return parts.Count switch
        {
            0 => CategoryResolution.Of(ResolutionOutcome.None),
            1 => ResolveSingle(parts[0]),
            2 => ResolvePair(parts[0], parts[1]),
            _ => CategoryResolution.Of(ResolutionOutcome.NameTaken),
        };
    }

    /// <summary>Record a row's use of a resolved category (and its ancestors, which are about to be created for it).</summary>
    internal void Commit(CategoryResolution resolution, int line)
    {
        // The chain runs from parent to child, so the parent is registered first and a later row
        // naming the same parent finds it already planned.
        foreach (var step in resolution.Chain)
        {
            // The key is the folded name alone, not the path: a child name planned under one
            // parent cannot be planned again under another, and the resolvers refuse that case as
            // NameTaken.
            var key = ImportText.Fold(step.Name);
            if (!categoriesByName.TryGetValue(key, out var planned))
            {
                planned = new PlannedCategory(step.Path, step.Name, step.ParentPath, step.ParentPath == null ? null : ImportText.Fold(step.ParentPath));
                categoriesByName[key] = planned;
                categories.Add(planned);
            }
            // Every step in the chain counts the row, so a new parent's count includes the rows of
            // each of its new children.
            planned.Use(line);
        }
    }

    // ---- brands -----------------------------------------------------------

    internal BrandResolution ResolveBrand(string name)
    {
        var key = ImportText.Fold(name);

        // A brand that already exists in the shop wins over anything planned in this sheet; an
        // archived one is reported as such and never planned anew.
        var existing = snapshot.BrandNamed(key);
        if (existing != null)
        {
            return existing.IsArchived
                ? new BrandResolution(ResolutionOutcome.Archived, existing.Uid, existing.Name)
                : new BrandResolution(ResolutionOutcome.Existing, existing.Uid, existing.Name);
        }

        if (brandsByName.TryGetValue(key, out var planned))
        {
            // A later spelling of a brand already planned in this sheet resolves to the first
            // spelling, so one brand is proposed, not two that differ only in case.
            return new BrandResolution(ResolutionOutcome.New, default, planned.Name);
        }

        return new BrandResolution(ResolutionOutcome.New, default, name);
    }

    internal void Commit(BrandResolution resolution, string typedName, int line)
    {
        // Only new brands are recorded; existing or archived ones cost nothing in the plan.
        if (resolution.Outcome != ResolutionOutcome.New)
        {
            return;
        }

        // Proposed under the spelling this sheet used; an equivalent spelling later in
        // the same sheet resolves here and stays within RowCount.
        var key = ImportText.Fold(typedName);
        if (!brandsByName.TryGetValue(key, out var planned))
        {
            planned = new PlannedBrand(resolution.Name);
            brandsByName[key] = planned;
            brands.Add(planned);
        }
        planned.Use(line);
    }

    // ---- attributes -------------------------------------------------------

    internal CoordinateResolution ResolveCoordinate(string attribute, string value)
    {
        var existing = snapshot.AttributeNamed(ImportText.Fold(attribute));
        if (existing == null)
        {
            // An unknown attribute makes its value new as well, keeping the typed spellings of
            // both.
            return new CoordinateResolution(true, true, attribute, value, null, null);
        }

        var folded = ImportText.Fold(value);
        foreach (var candidate in existing.Values)
        {
            // Values are compared folded, so the shop's spelling of a matching value is returned,
            // not the typed one.
            if (ImportText.Fold(candidate.Name) == folded)
            {
                return new CoordinateResolution(false, false, existing.Name, candidate.Name, existing.Uid, candidate.Uid);
            }
        }

        return new CoordinateResolution(false, true, existing.Name, value, existing.Uid, null);
    }

    internal void Commit(CoordinateResolution resolution, int line)
    {
        if (!resolution.NeedsCreation)
        {
            return;
        }

        var attributeKey = ImportText.Fold(resolution.Attribute);
        var attributeName = resolution.Attribute;

        // The attribute is counted only when it is itself new; a new value under an existing
        // attribute plans just the value.
        if (resolution.AttributeIsNew)
        {
            if (!attributesByName.TryGetValue(attributeKey, out var planned))
            {
                planned = new PlannedAttribute(resolution.Attribute);
                attributesByName[attributeKey] = planned;
                attributes.Add(planned);
            }
            planned.Use(line);
            attributeName = planned.Name;
        }

        // The value key pairs the folded attribute and value with a control character between
        // them, so the same value under two attributes stays two entries. For example, "Size" and
        // "M" give the key "size", then \x01, then "m".
        var valueKey = attributeKey + "\x01" + ImportText.Fold(resolution.Value);
        if (!valuesByKey.TryGetValue(valueKey, out var plannedValue))
        {
            plannedValue = new PlannedValue(attributeName, resolution.Value);
            valuesByKey[valueKey] = plannedValue;
            values.Add(plannedValue);
        }
        plannedValue.Use(line);
    }

    // ---- the creations, in catalog form -----------------------------------

    internal NewTaxonomy ToTaxonomy()
    {
        var categoriesOut = new List<NewCategory>();
        // Line lists are copied, so the plan does not change if this registry goes on counting
        // rows after it is taken.
        categoriesOut.AddRange(categories.Select(planned => new NewCategory(planned.Path, planned.Name, planned.ParentPath, planned.RowCount, [.. planned.Lines])));

        var brandsOut = new List<NewBrand>();
        brandsOut.AddRange(brands.Select(planned => new NewBrand(planned.Name, planned.RowCount, [.. planned.Lines])));

        var attributesOut = new List<NewAttribute>();
        attributesOut.AddRange(attributes.Select(planned => new NewAttribute(planned.Name, planned.RowCount, [.. planned.Lines])));

        var valuesOut = new List<NewAttributeValue>();
        valuesOut.AddRange(values.Select(planned => new NewAttributeValue(planned.Attribute, planned.Value, planned.RowCount, [.. planned.Lines])));

        return new NewTaxonomy(categoriesOut, brandsOut, attributesOut, valuesOut);
    }

    // ---- resolution of category coordinates --------------------------------

    private CategoryResolution ResolveSingle(string name)
    {
        var key = ImportText.Fold(name);

        var found = snapshot.CategoriesNamed(key);
        var live = found.FindAll(category => !category.IsArchived);
        // Two or more live categories with this name cannot be told apart, so every path is
        // returned for the operator to choose from rather than one being picked.
        if (live.Count > 1)
        {
            return new CategoryResolution(
                ResolutionOutcome.Ambiguous, null, string.Empty, Array.Empty<NewCategoryStep>(),
                [.. live.ConvertAll(snapshot.PathOf)]);
        }
        if (live.Count == 1)
        {
            return new CategoryResolution(ResolutionOutcome.Existing, live[0].Uid, snapshot.PathOf(live[0]), Array.Empty<NewCategoryStep>(), Array.Empty<string>());
        }
        if (found.Count > 0)
        {
            // Only archived homes: retired, not missing. The operator restores the
            // folder or picks another one, and says which.
            return CategoryResolution.Of(ResolutionOutcome.Archived);
        }

        // A name already planned in this sheet reuses that plan, parent included, so a bare name
        // typed after a two-segment one lands in the same folder.
        if (categoriesByName.TryGetValue(key, out var planned))
        {
            return New(planned.Path, new NewCategoryStep(planned.Name, planned.ParentPath, planned.Path));
        }

        // A bare child the shop does not yet hold, but whose home the vocabulary knows:
        // <c>lotion</c> lands as <c>Skincare&gt;Lotion</c>. Anything else stays a root.
        if (vocabulary != null && vocabulary.TryParentOf(key, out var known))
        {
            return ResolvePair(known, name);
        }

        // A bare name with no known home becomes a new root, with the path equal to the name.
        return New(name, new NewCategoryStep(name, null, name));
    }

    private CategoryResolution ResolvePair(string parentName, string childName)
    {
        var parentKey = ImportText.Fold(parentName);
        var childKey = ImportText.Fold(childName);

        // A category cannot be its own parent: "Eye>eye" is refused.
        if (parentKey == childKey)
        {
            return CategoryResolution.Of(ResolutionOutcome.NameTaken);
        }

        var parents = snapshot.CategoriesNamed(parentKey);
        if (parents.Count > 0)
        {
            return ResolveUnderExistingParent(parents, parentKey, childName, childKey);
        }

        // The parent is not in the shop as anything. If the child already is one somewhere
        // else, the coordinate cannot be honoured, and it is not silently re-sited.
        if (snapshot.CategoriesNamed(childKey).Count > 0)
        {
            return CategoryResolution.Of(ResolutionOutcome.NameTaken);
        }

        var effectiveParent = parentName;
        if (categoriesByName.TryGetValue(parentKey, out var plannedParent))
        {
            // A planned parent that has a parent of its own is a sub-category, not the top level
            // this coordinate names.
            if (plannedParent.ParentFolded != null)
            {
                // Same parent name, different grandparent, in one sheet: ambiguous.
                return CategoryResolution.Of(ResolutionOutcome.NameTaken);
            }
            // The parent's spelling from this sheet is reused, so later rows keep the case first
            // written.
            effectiveParent = plannedParent.Name;
        }

        var planned = CategoryPaths.Join([effectiveParent, childName]);
        if (categoriesByName.TryGetValue(childKey, out var plannedChild))
        {
            // The child is already planned under another parent in this sheet; planning it again
            // would give one name two homes.
            if (plannedChild.ParentFolded != parentKey)
            {
                return CategoryResolution.Of(ResolutionOutcome.NameTaken);
            }

            // Both the shared parent and the child are being created; the first row to
            // need it creates the chain, every later row rides along.
            return New(plannedChild.Path, new NewCategoryStep(effectiveParent, null, effectiveParent), new NewCategoryStep(plannedChild.Name, effectiveParent, plannedChild.Path));
        }

        return New(planned, new NewCategoryStep(effectiveParent, null, effectiveParent), new NewCategoryStep(childName, effectiveParent, planned));
    }

    private CategoryResolution ResolveUnderExistingParent(List<ImportCategory> parents, string parentKey, string childName, string childKey)
    {
        // Only a top-level category counts as the parent, since a coordinate has two segments:
        // root and child.
        var roots = parents.FindAll(category => category.ParentUid == null);
        if (roots.Count == 0)
        {
            // The name exists in the shop, but only as a sub-category, not as the
            // top-level category the coordinate names.
            return CategoryResolution.Of(ResolutionOutcome.NameTaken);
        }

        // A root retired to the Archived folder (and, transitively, everything stored
        // under it) is set aside, not missing: the operator restores the folder — or
        // names a different top-level category — rather than this minting another home.
        var root = roots.Find(category => !category.IsArchived);
        if (root == null)
        {
            return CategoryResolution.Of(ResolutionOutcome.Archived);
        }

        var child = snapshot.CategoriesNamed(childKey).Find(category => category.ParentUid == root.Uid);
        if (child != null)
        {
            return child.IsArchived
                ? CategoryResolution.Of(ResolutionOutcome.Archived)
                : new CategoryResolution(ResolutionOutcome.Existing, child.Uid, snapshot.PathOf(child), Array.Empty<NewCategoryStep>(), Array.Empty<string>());
        }

        if (snapshot.CategoriesNamed(childKey).Count > 0)
        {
            // A homonym under some *other* parent: the shop's home for this name is that
            // other parent. Inventing a homonym under the named one would be a second home.
            return CategoryResolution.Of(ResolutionOutcome.NameTaken);
        }

        if (categoriesByName.TryGetValue(childKey, out var planned))
        {
            // The child is already planned under a different parent earlier in this sheet, so a
            // second home for it is refused.
            if (planned.ParentFolded != parentKey)
            {
                return CategoryResolution.Of(ResolutionOutcome.NameTaken);
            }

            // The chain holds only the child, because the parent already exists in the shop.
            return New(planned.Path, new NewCategoryStep(planned.Name, root.Name, planned.Path));
        }

        var path = CategoryPaths.Join([root.Name, childName]);
        return New(path, new NewCategoryStep(childName, root.Name, path));
    }

    /// <summary>
    /// A new resolution has no uid and no alternatives; the chain lists, parent first, the steps
    /// Commit will record.
    /// </summary>
    private static CategoryResolution New(string path, params IReadOnlyList<NewCategoryStep> chain) => new(ResolutionOutcome.New, null, path, chain, Array.Empty<string>());

    /// <summary>A planned row and how many rows use it; the line list makes the use navigable, not just countable.</summary>
    private abstract class Counted
    {
        internal int RowCount { get; private set; }

        internal List<int> Lines { get; } = [];

        internal void Use(int line)
        {
            // The count includes every row, but only the first SampleLines line numbers are kept,
            // so a name used on a thousand rows keeps five of them.
            RowCount++;
            if (Lines.Count < SampleLines)
            {
                Lines.Add(line);
            }
        }
    }

    private sealed class PlannedCategory(string path, string name, string parentPath, string parentFolded) : Counted
    {
        internal string Path { get; } = path;

        internal string Name { get; } = name;

        internal string ParentPath { get; } = parentPath;

        internal string ParentFolded { get; } = parentFolded;
    }

    private sealed class PlannedBrand(string name) : Counted
    {
        internal string Name { get; } = name;
    }

    private sealed class PlannedAttribute(string name) : Counted
    {
        internal string Name { get; } = name;
    }

    private sealed class PlannedValue(string attribute, string value) : Counted
    {
        internal string Attribute { get; } = attribute;

        internal string Value { get; } = value;
    }

    private const int SampleLines = 5;
}
