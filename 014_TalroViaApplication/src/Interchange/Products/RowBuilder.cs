using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>The in-flight state of one spreadsheet row while the rows are grouped and
/// resolved: its parsed values and issues, its grouping class, its catalog duplicate
/// decision, its variant decision, and the normalized owner-pack state.</summary>
[EditionFeature(Feature.ProductImport)]
internal sealed class RowBuilder
{
    /// <summary>
    /// Starts every row as Ready with empty strings and collections, so later steps never meet null
    /// and can read or add without checks.
    /// </summary>
    public RowBuilder(ProductImportRow typed, List<CellIssue> issues)
    {
        // The issue list is kept as passed in, not copied, so issues added here and by the caller
        // land in the same list.
        Typed = typed;
        Issues = issues;
        Class = RowClass.Ready;
        ParentToken = string.Empty;
        AxesKey = string.Empty;
        UnitCode = string.Empty;
        Packs = new PackState();
        Continuations = new List<RowBuilder>();
        // Unit codes are compared ignoring case, so "KG" and "kg" count as one unknown unit.
        UnknownUnitsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        PendingSku = string.Empty;
        PendingBarcodes = new List<string>();
        PendingPackBarcode = string.Empty;
        PendingCoordinates = new List<CoordinateResolution>();
    }

    internal ProductImportRow Typed { get; }
    internal List<CellIssue> Issues { get; }
    internal RowClass Class { get; set; }

    /// <summary>Set on a continuation row: the parent row this continuation belongs to.</summary>
    internal RowBuilder? Owner { get; set; }

    /// <summary>True when a continuation had no parent in its file, or its parent failed,
    /// or it named an unknown product code against an absent owner.</summary>
    internal bool IsOrphan { get; set; }

    /// <summary>
    /// An orphan has no Owner yet still counts as a continuation, so rows whose parent is missing
    /// or failed stay out of the parent path.
    /// </summary>
    internal bool IsContinuation => Owner is not null || IsOrphan;

    /// <summary>Catalog duplicate decision once resolved against the authoritative scan
    /// (<see langword="null"/> = not a duplicate, or not yet checked).</summary>
    internal DuplicateReason? Duplicate { get; set; }

    /// <summary>The existing catalog product this row updates (its product code
    /// duplicates the catalog), once <see cref="ProductImportFile"/> resolves duplicates.</summary>
    internal Guid? ExistingProductUid { get; set; }

    /// <summary>The product a continuation row attaches to: its file owner, else the
    /// catalog product when the code names one, else <see langword="null"/> (an orphan).</summary>
    internal Guid? PictureTargetUid { get; set; }

    internal bool IsVariant { get; set; }
    internal bool IsParent { get; set; }

    /// <summary>True when this parent row's own product code duplicates the catalog —
    /// its variants then attach to that catalog product.</summary>
    internal bool ParentIsDuplicate { get; set; }

    /// <summary>After grouping links a variant to its parent: the parent row whose new
    /// product is this variant's parent (null ⇒ use <see cref="VariantParentUid"/>).</summary>
    internal RowBuilder? VariantParent { get; set; }

    /// <summary>Set when a variant's parent code duplicates the catalog: the
    /// existing catalog product is the variant's parent.</summary>
    internal Guid? VariantParentUid { get; set; }

    /// <summary>
    /// Empty until grouping fills it; an empty value means no parent token was set.
    /// </summary>
    internal string ParentToken { get; set; }
    internal string AxesKey { get; set; }
    internal string UnitCode { get; set; }
    internal PackState Packs { get; }
    /// <summary>
    /// Continuation rows attached to this row as their owner, in the order they are added.
    /// </summary>
    internal List<RowBuilder> Continuations { get; }
    internal HashSet<string> UnknownUnitsSeen { get; }
    /// <summary>
    /// Empty means no SKU is pending for this row.
    /// </summary>
    internal string PendingSku { get; set; }
    internal List<string> PendingBarcodes { get; }
    internal string PendingPackBarcode { get; set; }

    /// <summary>True when the row already holds an issue for the given column.</summary>
    internal bool HasIssue(string column) =>
        Issues.Any(issue => issue.Column == column);

    /// <summary>
    /// Matches on the problem key rather than the column, so a check can ask whether a given
    /// problem was already raised anywhere on the row.
    /// </summary>
    internal bool HasKey(string key) =>
        Issues.Any(issue => issue.ProblemKey == key);
    internal CategoryResolution? PendingCategory { get; set; }
    internal BrandResolution? PendingBrand { get; set; }
    internal List<CoordinateResolution> PendingCoordinates { get; }
    internal StatedOption? Stated { get; set; }

    /// <summary>A Family-prefixed row that is real enough to create a FAMILY product.
    /// Set per row once the prefix and the parent checks pass.</summary>
    internal bool IsFamilyHead { get; set; }
}
