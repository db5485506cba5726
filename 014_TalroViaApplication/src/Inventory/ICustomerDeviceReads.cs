using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The read that serves the Customers card <b>Devices</b> tab.
    /// </summary>
    [EditionFeature(Feature.Customers)]
    public interface ICustomerDeviceReads
    {
        /// <summary>
        /// includeCost decides whether cost figures are read; scope bounds which sales the devices
        /// are drawn from.
        /// </summary>
        CustomerDevicesPage Page(
            CustomerDevicesQuery query, bool includeCost, CustomerDeviceSalesScope scope);
    }
}
