using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One span of a formula draft. Char-indexed; <c>draft[start..start+len]</c>.
/// </summary>
[EditionFeature(Feature.Pos)]
public readonly record struct SheetFormulaSpan(int Start, Int32 Length, SheetFormulaTone Tone);

/// <summary>
/// What is said of a formula draft, as (charIndex, length, tone) spans plus one
/// short message.
/// </summary>
[EditionFeature(Feature.Pos)]
public sealed record SheetFormulaState(IReadOnlyList<SheetFormulaSpan> Spans, string? Message)
{
    /// <summary>
    /// Shared empty state: no spans and no message, for a draft with nothing to highlight or say.
    /// </summary>
    public static SheetFormulaState None { get; } = new([], null);
}
