/*
 * How product stock is sliced: none, expiry, batch or serial.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ProductSliceKind
{
    None = 0,
    Expiry = 1,
    Batch = 2,
    Serial = 3,
}
