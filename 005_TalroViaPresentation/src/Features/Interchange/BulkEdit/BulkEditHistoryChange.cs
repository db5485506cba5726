/*
 * An immutable record pairing two strings, Line and Values, that compares equal by value.
 */
using Avalonia.Controls;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditHistoryChange(string Line, string Values);
