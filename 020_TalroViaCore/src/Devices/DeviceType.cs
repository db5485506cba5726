/*
 * Device kinds; None is zero, the default, others count up from one.
 */
namespace TalroVia.Core.Devices;

public enum DeviceType
{
    None = 0,
    Phone,
    Tablet,
    Laptop,
    Earbuds,
    Headphones,
    Appliance,
    Networking,
    OtherElectronics,
}
