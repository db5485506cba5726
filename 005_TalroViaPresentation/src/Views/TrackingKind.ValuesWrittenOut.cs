/*
 * How stock is tracked: none, expiry, batch, serial.
 */
namespace TalroVia.Presentation.Views;

public enum TrackingKind
{
    None = 0,
    Expiry = 1,
    Batch = 2,
    Serial = 3,
}
