using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>The products a device variant can move among: the product itself first, then the other
/// active, serial-tracked products with the same parent and device type, each labelled by its
/// variant attribute values when it has any. A product without a parent has no choices.</summary>
[EditionFeature(Feature.MultiBranch)]
public sealed class SqliteDeviceVariantChoices : IDeviceVariantChoices
{
    private readonly DatastoreWriter writer;

    public SqliteDeviceVariantChoices(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public IReadOnlyList<DeviceVariantChoice> ChoicesFor(Guid productUid)
    {
        // The product's own row comes first through the descending flag, then siblings by
        // case-insensitive name with uid breaking ties. Siblings must be active, serial-tracked
        // and of the same device type; the product itself is listed whatever its state. A product
        // with no parent matches nothing and yields an empty list.
        var rows = writer.Read(connection => CatalogRead.Many(connection,
            """
            SELECT p.uid, p.name,
                   (SELECT group_concat(vname, char(31)) FROM
                      (SELECT v.name AS vname FROM variant_attribute_value x
                         JOIN product_attribute a ON a.uid = x.attribute_uid
                         JOIN product_attribute_value v ON v.uid = x.value_uid
                        WHERE x.product_uid = p.uid
                        ORDER BY a.display_order, x.attribute_uid))
            FROM product p
            JOIN product own ON own.uid = ?1
            WHERE own.parent_uid IS NOT NULL
              AND p.parent_uid = own.parent_uid
              AND (p.uid = own.uid
                   OR (p.state = 1
                       AND p.serial_capture_mode <> 0
                       AND p.device_type = own.device_type))
            ORDER BY (p.uid = own.uid) DESC, p.name COLLATE NOCASE, p.uid;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, productUid),
            statement => (InventoryRead.Uid(statement, 0), SqliteStockNameDirectory.Text(statement, 1),
                SqliteSerialListSource.VariantLabel(SqliteStockNameDirectory.Text(statement, 2)))));

        // A choice without attribute values falls back to the product name as its label.
        return [.. rows.Select(each =>
            new DeviceVariantChoice(each.Item1, each.Item3.Length > 0 ? each.Item3 : each.Item2))];
    }
}
