using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Who a device was bought from or sold to, ordered by how much we trust the
/// answer (mig 017). A historical name lives on the document line and is
/// never treated as fact on its own — AT shows which kind of record it is
/// reading and falls back down this list, never up it. None is what an older
/// mirror returns before its companion migration has run here, and what a
/// caller names when it has no party to attribute to.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DevicePartyKind
{
    /// <summary>
    /// Gives 0 to "no party" so that older rows read as None; the higher numbers show stronger
    /// trust.
    /// </summary>
    None = 0,
    Customer = 1,
    Supplier = 2
}
