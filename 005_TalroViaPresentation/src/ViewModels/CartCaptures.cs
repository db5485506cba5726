namespace TalroVia.Presentation.ViewModels;

/// <summary>
///   Which side of its line a capture is drawn on.
///
///   A capture taken while a line is being added sits <b>first</b>. A line capture changes
///   a line that already exists, so it sits after it. A kind that captures nothing
///   precedes nothing.
/// </summary>
public static class CartCaptures
{
    public static bool PrecedesItsLine(this CartCaptureKind kind) => kind switch
    {
        // The kinds taken while a line is being added.
        CartCaptureKind.Quantity or CartCaptureKind.Batch or CartCaptureKind.Variant or CartCaptureKind.Serial
            => true,
        _ => false,
    };
}
