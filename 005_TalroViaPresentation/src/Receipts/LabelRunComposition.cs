using TalroVia.Application.Printing;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// A composed label run: the document that carries its pictures (null when the run prints nothing), how many labels
/// it prints, the rows held back, why the run was refused, its pages, the copies dropped past the run limit and the
/// pack code the page cursor is kept under.
/// </summary>
public sealed record LabelRunComposition(
    ReceiptDocument? Document,
    int Labels,
    IReadOnlyList<LabelHeldBack> Held,
    LabelRunRefusal? Refusal,
    LabelRunPages Pages,
    int Dropped,
    string PackCode);
