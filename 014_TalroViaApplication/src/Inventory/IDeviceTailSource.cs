using System.Collections.Generic;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// Finds the shop's device reference tails a scanned code ends in (IMEI1, IMEI2, SN).
    /// </summary>
    [EditionFeature(Feature.Customers)]
    public interface IDeviceTailSource
    {
        /// <summary>
        /// country is passed beside the request, so tail matching can differ by country for the
        /// same scanned code.
        /// </summary>
        IReadOnlyList<DeviceTailMatch> Find(DeviceTailRequest request, string country);
    }
}
