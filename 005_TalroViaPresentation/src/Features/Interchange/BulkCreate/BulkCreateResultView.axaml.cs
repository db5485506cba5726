/*
 * Immutable records of text ready for display: single lines that can be marked as warnings, and
 * families that nest a read-only list of groups with matching price, stock and value fields.
 */
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

[EditionFeature(Feature.InterchangeToolkit)]
public sealed record BulkCreateLine(string Text, bool IsWarning = false);

[EditionFeature(Feature.InterchangeToolkit)]
public sealed record BulkCreateReviewGroup(
    string Label, string Options, string Price, string Stock, string Value);

[EditionFeature(Feature.InterchangeToolkit)]
public sealed record BulkCreateReviewFamily(
    string Name, string OptionsChip, string Axes, string Price, string Stock, string Value,
    IReadOnlyList<BulkCreateReviewGroup> Groups);
