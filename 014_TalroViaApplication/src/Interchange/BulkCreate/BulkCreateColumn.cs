using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>One column of the bulk sheet, described as data. The set of columns is a record,
/// the description of each column is a value. This is what the editor grid and the importer
/// both read, which is what stops the two from knowing about each other.</summary>
[EditionFeature(Feature.ProductImportExport)]
public sealed record BulkCreateColumn(

    /// <summary>Stable identity, the key settings and the pack detail sheet use. The
    /// quantity of a pack and a variant and its price tier are all keyed off their unit,
    /// which is why a pack keeps one here.</summary>
    string Id,

    /// <summary>The header text the file and the importer share. Empty for a value the
    /// importer works out from another column, which has no header of its own.</summary>
    string ImportColumn,

    /// <summary>The group the grid tabs it under. A classification, not a gate.</summary>
    BulkCreateColumnGroup Group,

    /// <summary>How the column is read out of a row and typed in the file.</summary>
    BulkCreateCellKind Kind,

    /// <summary>The column width in the workbook, in characters.</summary>
    int Width,

    /// <summary>The capability the column needs, so a role that lacks it never receives it.</summary>
    BulkCreateNeed Need,

    /// <summary>For a price tier, the pack unit whose price it carries, which is what makes
    /// the same header mean a different column in a different pack. Empty otherwise.</summary>
    string PackUnit = "",

    /// <summary>Set on the columns of a pack, so the grid separates the product from its
    /// packs and the importer sorts per column where it sorted per row.</summary>
    BulkCreatePackPart Part = BulkCreatePackPart.None,

    /// <summary>True for a column the importer works out from another column, which is
    /// downloaded, not typed.</summary>
    bool Derived = false)
{
    /// <summary>A pack's own columns. The product's columns again, once per pack.</summary>
    public bool IsPack => Part != BulkCreatePackPart.None;

    /// <summary>A column the file is built from. What the importer reads holds two more.</summary>
    public bool IsSent => !IsPack && !Derived && ImportColumn.Length > 0;
}
