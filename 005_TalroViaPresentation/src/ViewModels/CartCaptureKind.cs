/*
 * Capture kinds are None 0, the default, then seven kinds numbered 1 to 7.
 */
namespace TalroVia.Presentation.ViewModels;

public enum CartCaptureKind
{
    None = 0,

    Quantity,

    Batch,

    Variant,

    LinePrice,

    LineDiscount,

    Serial,

    LineQuantity
}
