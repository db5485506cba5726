using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The single model every device-screen reader speaks to.
    /// </summary>
    [EditionFeature(Feature.Customers)]
    public interface IDeviceViewSource
    {
        /// <summary>
        /// includeCost decides whether cost figures appear in the returned view.
        /// </summary>
        DeviceView Read(DeviceViewRequest request, bool includeCost);
    }
}
