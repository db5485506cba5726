using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// One saved row: its cell values, which of its cells were filled or cleared
/// in code and which were typed, its family and head marks, its coordinates
/// and its near-duplicate choice. Plain data, so the draft snapshot and the
/// restore can treat one shape everywhere.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
public sealed record BulkCreateDraftRow(
    Dictionary<string, string> Cells,
    List<string> Filled = null,
    List<string> Cleared = null,
    List<string> Typed = null,
    int? Family = null,
    bool? Head = null,
    List<BulkCreateDraftCoordinate> Coordinates = null,
    string NearChoice = null)
{
    /// <summary>Answers that keep the filled-in name cell as the product's own.</summary>
    public const string NearSame = "same";

    /// <summary>Answers that make the row a product of its own with its own barcode.</summary>
    public const string NearDifferent = "different";
}

/// <summary>
/// One coordinate mark: the attribute's own name and its value, nothing
/// else.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
public sealed record BulkCreateDraftCoordinate(string Attribute, string Value);

/// <summary>
/// One attribute family: its own id, the attributes it carries, its ticks per
/// attribute, the values typed into it that are not in the shop yet, whether
/// it gives barcodes, and whether the clones under its head are folded.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
public sealed record BulkCreateDraftFamily(
    int Id,
    List<string> Attributes,
    Dictionary<string, List<string>> Ticked,
    List<string> NewValues,
    bool GiveBarcodes,
    bool Folded);
