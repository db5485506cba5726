using TalroVia.Application.Printing;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Why a label run prints nothing: its labels sit on more than one paper (<see cref="Papers"/> names them), or a
/// label fits no page (<see cref="Page"/> carries the page's own refusal).
/// </summary>
public sealed record LabelRunRefusal(
    LabelRunRefusalKind Kind,
    IReadOnlyList<LabelPaperSize> Papers,
    LabelPageRefusal? Page = null);
