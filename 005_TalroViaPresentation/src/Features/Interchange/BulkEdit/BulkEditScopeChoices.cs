using System;
using System.Collections.Generic;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>The starting point the operator chose, with what the header has to say about it.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditChosenSource(BulkEditSource Source, string Title, IReadOnlyList<Guid> ProductUids)
{
    /// <summary>
    /// Always follows ProductUids, so the count can never disagree with the list it describes.
    /// </summary>
    public int Count => ProductUids.Count;

    /// <summary>
    /// Both texts default to empty rather than null, so a header binding to a source built without
    /// them shows nothing instead of failing.
    /// </summary>
    public string RemoveName { get; init; } = string.Empty;

    public string CountText { get; init; } = string.Empty;
}

/// <summary>One saved working list, ready for its combo and its Open button.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditWorklistRow(BulkEditWorklist Worklist, string Title, string CountText);

/// <summary>One transaction shape, as the document picker lists it.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditDocumentKindChoice(BulkEditDocumentKind Kind, string Title);

/// <summary>One import combination: every kind in it, and the name the combo lists it by.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditImportKindChoice(IReadOnlyList<ImportRecordKind> Kinds, string Title);
