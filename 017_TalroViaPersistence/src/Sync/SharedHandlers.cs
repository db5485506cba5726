using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sync;

/// <summary>The kernel's full owned-table coverage for one register: products, groups, customers,
/// suppliers, users, settings, product images, promotions and the money directory.
/// A terminal with no role passes none; each refuses a row it does not own,
/// so handing the registers the whole list is safe and lets a standalone ECR subscribe to all.</summary>
[EditionFeature(Feature.AdvancedSync)]
public static class SharedHandlers
{
    /// <summary>
    /// Builds one handler per owned table kind, nine in all. The list is rebuilt on every call, so
    /// two calls share the connection and clock but no handler instance.
    /// </summary>
    public static IReadOnlyList<ISharedEntityHandler> For(
        DatastoreConnection connection,
        IClock clock,
        Func<TalroVia.Core.Time.TimeConfidence> confidence,
        int deviceOrdinal,
        Currency currency,
        ProductPictureFile pictures)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        // Currency and deviceOrdinal are values and are not null-checked. The image handler takes
        // only the connection and the picture store, with no clock, confidence or ordinal.
        ArgumentNullException.ThrowIfNull(pictures);
        return
        [
            new SqliteProductSharedHandler(connection, clock, confidence, deviceOrdinal, currency),
            new SqliteTaxGroupSharedHandler(connection, clock, confidence, deviceOrdinal),
            new SqliteCustomerSharedHandler(connection, clock, confidence, deviceOrdinal),
            new SqliteSupplierSharedHandler(connection, clock, confidence, deviceOrdinal),
            new SqliteUserSharedHandler(connection, clock, confidence, deviceOrdinal),
            new SqliteSettingSharedHandler(connection, clock, confidence, deviceOrdinal),
            new SqliteProductImageSharedHandler(connection, pictures),
            new SqlitePromotionSharedHandler(connection, clock, confidence, deviceOrdinal),
            new SqliteMoneyDirectorySharedHandler(connection, clock, confidence, deviceOrdinal),
        ];
    }
}
