using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Which device to read back over its life, and which page of its rounds.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed record DeviceViewRequest(Guid SerialUid, int PageIndex = 0, int PageSize = DeviceViewRequest.DefaultPageSize)
{
    /// <summary>
    /// The page size used when the request does not name one; any size asked for is clamped to
    /// 1..MaximumPageSize by the operation.
    /// </summary>
    public const int DefaultPageSize = 10;
    public const int MaximumPageSize = 50;
}
