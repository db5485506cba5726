/*
 * Connection routes are None 0, the default, then Usb, Bluetooth, Network and Windows as 1 to 4.
 */
namespace TalroVia.Presentation.Setup;

public enum HardwareRoute
{
    None = 0,

    Usb,

    Bluetooth,

    Network,

    Windows
}
