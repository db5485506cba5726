/*
 * Declares the store credit window's resource keys as static readonly fields under the StoreCredit
 * edition feature. Each field is built once, when the class is initialized, by passing
 * ResourceKey.For a literal dotted path that starts with money.storecredit.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The translatable strings of the store credit window.
/// </summary>
[EditionFeature(Feature.StoreCredit)]
public static class MoneyStoreCreditStringKeys
{
    public static readonly ResourceKey TabTitle =
        ResourceKey.For("money.storecredit.tab.title");

    public static readonly ResourceKey TableName =
        ResourceKey.For("money.storecredit.table.name");

    public static readonly ResourceKey ColumnCustomer =
        ResourceKey.For("money.storecredit.column.customer");

    public static readonly ResourceKey ColumnPhone =
        ResourceKey.For("money.storecredit.column.phone");

    public static readonly ResourceKey ColumnBalance =
        ResourceKey.For("money.storecredit.column.balance");

    /// <summary>
    /// ColumnExpiry and ColumnExpired differ only in their last segment. A swap between them still
    /// compiles and shows up only as the wrong text on screen.
    /// </summary>
    public static readonly ResourceKey ColumnExpiry =
        ResourceKey.For("money.storecredit.column.expiry");

    public static readonly ResourceKey ColumnExpired =
        ResourceKey.For("money.storecredit.column.expired");

    public static readonly ResourceKey NoExpiry =
        ResourceKey.For("money.storecredit.expiry.none");

    public static readonly ResourceKey TotalLabel =
        ResourceKey.For("money.storecredit.total.label");

    public static readonly ResourceKey TotalExpired =
        ResourceKey.For("money.storecredit.total.expired");

    public static readonly ResourceKey Empty =
        ResourceKey.For("money.storecredit.empty");

    public static readonly ResourceKey Liability =
        ResourceKey.For("money.storecredit.liability");

    /// <summary>
    /// This path adds an .expired segment to Liability's path. The two are separate keys, and the
    /// code does not derive either one from the other.
    /// </summary>
    public static readonly ResourceKey LiabilityExpired =
        ResourceKey.For("money.storecredit.liability.expired");
}
