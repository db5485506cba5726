/*
 * Whether a device without a receipt was sold here or is unknown.
 */
namespace TalroVia.Presentation.ViewModels;

public enum NoReceiptDeviceKind
{
    SoldHere = 1,
    Unknown = 2,
}
