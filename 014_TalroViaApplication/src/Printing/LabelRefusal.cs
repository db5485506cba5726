namespace TalroVia.Application.Printing;

using TalroVia.Core.Editions;

/// <summary>
///     One failure (or near-miss warning) the label layout, assembler, and column planner produced, carrying
///     enough to render a specific, actionable line rather than just a reason code — which object, which field,
///     what was short, by how many dots. Localisation key space is separate from this record: the label
///     designer's error keys are the Avalonia shell's concern. Mirrors <see cref="TenderFailure"/>' shape (a
///     readonly record value carrying a <c>Reason</c> enum) for the same reason: the shell already knows how to
///     bind that style of failure to copy.
/// </summary>
/// <param name="Reason">The failure category itself.</param>
/// <param name="Ordinal">
///     The zero-based index, within the input that failed, of the object or placement the failure concerns —
///     e.g. which label object in a layout, or which item in a column's sequence. The reacting code knows what
///     that ordinal indexes; this record only carries it.
/// </param>
/// <param name="Field">
///     Which field of that object was at fault, where the reason is about a field's value at all
///     (<see cref="LabelFieldKind.Geometry"/> for a geometry failure, which is about the object itself, not
///     any one data field).
/// </param>
/// <param name="RequiredMicrometres">
///     For an <see cref="LabelRefusalReason.ObjectDoesNotFit"/> refusal: how tall an object would need to be,
///     whole micrometres. Zero for every other reason.
/// </param>
/// <param name="AvailableMicrometres">
///     For an <see cref="LabelRefusalReason.ObjectDoesNotFit"/> refusal: how much height the assembler
///     actually had left on the page when the object did not fit, whole micrometres (may be negative: the
///     object starts below the page bottom entirely). Zero for every other reason.
/// </param>
/// <param name="MagnificationPercent">
///     For <see cref="LabelRefusalReason.PageTooSmallForReadableText"/>: the requested text axis percentage,
///     retained so the shell can explain which requested request could not be honoured without recomputing
///     font scaling itself. Zero for every other reason.
/// </param>
/// <param name="IsWarning">
///     True when this record is a near-miss rather than a hard failure — e.g. text that rasterised close to,
///     but not over, the smallest readable size. Warnings never fail a layout; they travel alongside the
///     result for the shell to surface as a caution, distinct from an error refusal. False (the default) for
///     every hard failure.
/// </param>
[EditionFeature(Feature.Label)]
public readonly record struct LabelRefusal(LabelRefusalReason Reason, int Ordinal, LabelFieldKind Field, int RequiredMicrometres = 0, int AvailableMicrometres = 0, int MagnificationPercent = 0, bool IsWarning = false)
{
    /// <summary>
    ///     How many micrometres the object was short of the height the assembler had left, for an
    ///     <see cref="LabelRefusalReason.ObjectDoesNotFit"/> refusal. Zero for every other reason — a
    ///     <see cref="LabelRefusalReason.ObjectDoesNotFit"/> refusal where
    ///     <see cref="RequiredMicrometres"/> is somehow not greater than <see cref="AvailableMicrometres"/> is
    ///     nonsense this property does not guard against; the assembler never produces one.
    /// </summary>
    public int ShortfallMicrometres => Math.Max(0, RequiredMicrometres - AvailableMicrometres);
}
