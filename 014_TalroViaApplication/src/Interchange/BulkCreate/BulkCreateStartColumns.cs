using TalroVia.Application.Settings;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// The preselection of columns at the start of Bulk Create, by business type. Each row of the
/// table gives one column a mark for each of the twelve types: R where the column is required,
/// S where the form shows it at the start, H where it is kept out until added, and N where the
/// type has no use for it. A column that is not shown at the start can still be added.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public static class BulkCreateStartColumns
{
    /// <summary>
    /// Each row's marks follow the order of Types, one character per place from PlaceOf, so a row
    /// must hold exactly twelve marks and a new business type needs a new place in every row.
    /// </summary>
    private static readonly (string ColumnId, string Marks)[] Table =
    {
        ("name", "RRRRRRRRRRRR"),
        ("options", "SSSSSHHHHHHH"),
        ("unit", "HHSSSSSSSSSS"),
        ("category", "SSSSSSSSSSSS"),
        ("brand", "SSSSSSSSSSSS"),
        ("barcode", "SHHHHSSHSSSS"),
        ("receipt_name", "HHHHHHHHHHHH"),
        ("sku", "HHHHHHHHHHHH"),
        ("description", "HHHHHHHHHHHH"),
        ("shelf_location", "HHHHHHHHHHHH"),
        ("type", "HHHHHHHHHHHH"),
        ("serial_capture", "NNSSSHNNNNNN"),
        ("device_type", "NNSSSHNNNNNN"),
        ("medicine", "NNNNNHHSHNHH"),
        ("generic_name", "NNNNNHHSNNHH"),
        ("salt_composition", "NNNNNHNHNNNN"),
        ("strength", "NNNNNHHSNNHH"),
        ("dosage_form", "NNNNNHHSNNHH"),
        ("storage_conditions", "NNNNNHNHNNNN"),
        ("cost", "SSSSSSSSSSSS"),
        ("min_selling_price", "SSSSSSHHHSSS"),
        ("price", "RRRRRRRRRRRR"),
        ("mrp", "HHSSSSSHHHSS"),
        ("profit", "SSSSSSSSSSSS"),
        ("price_tax_inclusive", "HHHHHSSHHHHH"),
        ("tax_group", "HHHHHSSHHHHH"),
        ("discount_prohibited", "HHHHHHHHHHHH"),
        ("price_change_allowed", "HHHHHHHHHHHH"),
        ("strip_size", "NNNNNHHSHHHH"),
        ("strip_price", "NNNNNHHSHHHH"),
        ("strip_barcode", "NNNNNHHHHHHH"),
        ("box_size", "NNNNNSSSSSSS"),
        ("box_price", "NNNNNSSSSSSS"),
        ("box_barcode", "NNNNNSHHHHHH"),
        ("carton_size", "NNNNNSSHHHHH"),
        ("carton_price", "NNNNNSSHHHHH"),
        ("carton_barcode", "NNNNNSHHHHHH"),
        ("strip_stock", "NNNNNHHSHHHH"),
        ("box_stock", "NNNNNSSSSHSH"),
        ("carton_stock", "NNNNNSSHHHHH"),
        ("opening_qty", "SSHHHSSSSSSS"),
        ("bought_qty", "SSHHHHHHHHHH"),
        ("reorder_minimum", "HHHHHSSSSSSH"),
        ("reorder_point", "HHHHHSSSSSSH"),
        ("reorder_quantity", "HHHHHSSSSSSH"),
        ("batch_tracked", "NNNNNHHHHNHH"),
        ("expiry_tracked", "NNNNNHHHHNHH")
    };

    /// <summary>
    /// Built when the class is first used, so a malformed row throws there and makes every member
    /// of the class unusable rather than failing later for one type.
    /// </summary>
    private static readonly Dictionary<string, string> MarksById = BuildIndex();

    /// <summary>The twelve business types, in the fixed order every mark row is written in.</summary>
    public static IReadOnlyList<BusinessType> Types { get; } =
    [
        BusinessType.Apparel, BusinessType.Shoes,
        BusinessType.Electronics, BusinessType.Computers, BusinessType.Appliances,
        BusinessType.Supermarket, BusinessType.Kiryana,
        BusinessType.Pharmacy,
        BusinessType.Bakery, BusinessType.Stationery, BusinessType.Cosmetics,
        BusinessType.General
    ];

    /// <summary>Every column the table marks, in the order its rows are written in.</summary>
    public static IReadOnlyList<string> ColumnIds { get; } = [.. Table.Select(static row => row.ColumnId)];

    /// <summary>Which place in a mark row this business type holds.</summary>
    public static int PlaceOf(BusinessType type) => type switch
    {
        BusinessType.Apparel => 0,
        BusinessType.Shoes => 1,
        BusinessType.Electronics => 2,
        BusinessType.Computers => 3,
        BusinessType.Appliances => 4,
        BusinessType.Supermarket => 5,
        BusinessType.Kiryana => 6,
        BusinessType.Pharmacy => 7,
        BusinessType.Bakery => 8,
        BusinessType.Stationery => 9,
        BusinessType.Cosmetics => 10,
        _ => 11
    };

    /// <summary>
    /// How the form treats <paramref name="columnId"/> at the start of a session for
    /// <paramref name="type"/>: null where the table names no such column, and NotApplicable
    /// where the type has no use for the column.
    /// </summary>
    public static BulkCreateStartMark? MarkOf(string? columnId, BusinessType type) =>
        columnId is not null && MarksById.TryGetValue(columnId, out var row)
            ? row[PlaceOf(type)] switch
            {
                'R' => BulkCreateStartMark.Required,
                'S' => BulkCreateStartMark.Show,
                'H' => BulkCreateStartMark.Hide,
                _ => BulkCreateStartMark.NotApplicable
            }
            : null;

    /// <summary>Whether the form shows a column marked that way at the start of a session for the type.</summary>
    public static bool ShowsAtStart(string? columnId, BusinessType type) =>
        MarkOf(columnId, type) is BulkCreateStartMark.Required or BulkCreateStartMark.Show;

    /// <summary>
    /// The columns the table marks Required or Show for <paramref name="type"/>, in the table's
    /// order: the form's starting columns. Other columns can still be added afterwards.
    /// </summary>
    public static IReadOnlyList<string> For(BusinessType type)
    {
        // Computed once so every row is read at the same place; a type PlaceOf does not name falls
        // to the General place.
        var place = PlaceOf(type);
        return
        [
            .. Table.Where(row => row.Marks[place] is 'R' or 'S')
                .Select(static row => row.ColumnId)
        ];
    }

    /// <summary>
    /// Two rows with the same column id make Add throw, so a column can be listed only once.
    /// </summary>
    private static Dictionary<string, string> BuildIndex()
    {
        // Ordinal comparison: "SKU" and "sku" are different columns, and MarkOf returns null for
        // any casing the table does not hold.
        var index = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (columnId, marks) in Table)
        {
            // Only upper-case R, S, H and N pass; anything else would be read as NotApplicable by
            // MarkOf, so it is refused here instead.
            if (marks.Length != 12 || marks.Any(static mark => mark is not ('H' or 'N' or 'R' or 'S')))
                throw new InvalidOperationException(
                    $"The Bulk create start table row for '{columnId}' must hold twelve marks of R, S, H or N.");
            index.Add(columnId, marks);
        }

        return index;
    }
}
