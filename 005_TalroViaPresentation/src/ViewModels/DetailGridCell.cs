using System;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One cell of the detail grid.
/// </summary>
/// <remarks>
/// A record rather than a view-model class, so two cells with the same
/// values compare equal: a cell kept from one rebuild matches an equal
/// cell in the next.
/// </remarks>
/// <param name="Text">The cell's label.</param>
/// <param name="Kind">Which axis this cell belongs to, or none.</param>
/// <param name="VariantUid">What a click asks for, or <see langword="null"/>
/// when there is nothing clickable there.</param>
/// <param name="SubText">The variant's symbol.</param>
/// <param name="IsCurrent">Whether this variant is the one currently
/// shown.</param>
/// <param name="IsArchived">Whether the variant is archived.</param>
public sealed record DetailGridCell(
    string Text,
    DetailGridCellKind Kind,
    Guid? VariantUid,
    string SubText,
    bool IsCurrent,
    bool IsArchived)
{
    /// <summary>Whether the cell names an axis rather than one of its values.</summary>
    public bool IsHeading => this.Kind is DetailGridCellKind.ColumnHeading
                              or DetailGridCellKind.RowHeading;

    /// <summary>Whether the cell is something a click can ask for.</summary>
    public bool IsOption => this.Kind is DetailGridCellKind.Cell;

    /// <summary>Whether the label is followed by its symbol.</summary>
    public bool HasSubText => this.SubText.Length > 0;
}
