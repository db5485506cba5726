using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// A family's grid question as two pieces that are kept apart: the
/// attribute NAMES, and each attribute's ticked VALUES.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateFamilySpec(
    IReadOnlyList<string> Attributes,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Ticked,
    IReadOnlyList<string> NewValueKeys,
    bool GiveBarcodes,
    bool Folded)
{
    /// <summary>
    /// The attribute names, kept apart from their ticked values; each name is expected to key into
    /// Ticked.
    /// </summary>
    public IReadOnlyList<string> Attributes { get; init; } = Attributes;

    /// Each attribute NAME's ticked values.
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Ticked { get; init; } = Ticked;

    /// Keys of values added as new values.
    public IReadOnlyList<string> NewValueKeys { get; init; } = NewValueKeys;

    /// Barcode each new suggestion.
    public bool GiveBarcodes { get; init; } = GiveBarcodes;

    /// <summary>
    /// Carried through unchanged with the rest of the spec; nothing in these records reads it.
    /// </summary>
    public bool Folded { get; init; } = Folded;
}

/// <summary>
/// One saved sibling variant, with the values it carries, whether it has
/// typed data, and its typed stock.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateExistingOption(
    int RowKey,
    IReadOnlyList<BulkCreateCoordinate> Coordinates,
    bool HasTypedValues,
    decimal TypedStock);

/// <summary>
/// The target of an Options click: which family to edit, which spec to open
/// on, and the existing options to list.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateOptionsTarget(
    int HeadRowKey,
    string ProductName,
    string FamilySku,
    BulkCreateFamilySpec Spec,
    IReadOnlyList<BulkCreateExistingOption> Options);

/// <summary>
/// The accepted spec together with the wanted value combinations.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateOptionsChange(
    BulkCreateFamilySpec Spec,
    IReadOnlyList<IReadOnlyList<BulkCreateCoordinate>> Wanted);

/// Row counts the page reports in its status line.
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateOptionsApplyResult(
    int Added,
    int Removed,
    int Kept);

/// <summary>
/// Raised when options are requested for the family owning the given
/// visible grid row.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public sealed class BulkCreateOptionsRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Index of a visible grid row, not a row key, so the handler must map it to the family that
    /// owns that row.
    /// </summary>
    public int VisibleRow { get; }

    public BulkCreateOptionsRequestedEventArgs(int visibleRow) => VisibleRow = visibleRow;
}
