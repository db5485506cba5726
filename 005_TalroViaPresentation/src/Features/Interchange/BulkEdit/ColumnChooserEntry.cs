/*
 * Immutable row pairing an untyped key and title with its group's id and title.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// Record equality compares Key through its own Equals, so equal boxed keys count as equal.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
public readonly record struct ColumnChooserEntry(
    object Key,
    string Title,
    int GroupId,
    string GroupTitle,
    bool IsTitle);
