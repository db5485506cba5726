using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Inventory
{
    /// <summary>
    /// The open handheld work that points at serials.
    /// </summary>
    [EditionFeature(Feature.Customers)]
    public interface IDeviceConflictSource
    {
        /// <summary>
        /// Keyed by serial uid; a serial with no open handheld work may be absent from the answer.
        /// </summary>
        IReadOnlyDictionary<Guid, DeviceConflictFacts> Read(IReadOnlyCollection<Guid> serialUids);
    }
}
