using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The products a device can be correctly placed under: those already holding
    /// units of it — the variants, plus any main product itself handling it.
    /// </summary>
    [EditionFeature(Feature.Customers)]
    public interface IDeviceVariantChoices
    {
        /// <summary>
        /// Every choice already holds units of the device, so an empty list means nowhere it can be
        /// placed.
        /// </summary>
        IReadOnlyList<DeviceVariantChoice> ChoicesFor(Guid productUid);
    }
}
