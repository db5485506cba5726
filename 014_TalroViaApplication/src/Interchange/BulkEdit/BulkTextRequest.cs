using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// What a bulk edit does to an editable text column.
/// </summary>
[EditionFeature(Feature.BulkProductEdit)]
public sealed record BulkTextRequest(
    BulkTextOperation Operation,
    string? Text,
    string? Replacement,
    bool WholeWord,
    bool MatchCase);
