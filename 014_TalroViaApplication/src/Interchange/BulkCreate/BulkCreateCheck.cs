using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// Where the whole paste stands, before the shopkeeper is asked anything.
/// Produced BEFORE any write, so nothing reaches a till, a drawer, or the stock.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateCheck(
    ImportRefusal Refusal,
    IReadOnlyList<BulkCreateRowVerdict> Rows,
    int Ready,
    int NeedsAttention,
    int Duplicates,
    IReadOnlyList<BulkCreateNewName> NewCategories,
    IReadOnlyList<BulkCreateNewName> NewBrands,
    int OpeningStockRows,
    decimal OpeningStockValue,
    int PackLevels)
{
    /// <summary>
    /// The families the paste would make -- one per head. Empty unless set.
    /// </summary>
    public IReadOnlyList<BulkCreateFamilyVerdict> Families { get; init; }
        = Array.Empty<BulkCreateFamilyVerdict>();

    /// <summary>
    /// The option values the paste would use for the first time.
    /// </summary>
    public IReadOnlyList<BulkCreateNewValue> NewValues { get; init; }
        = Array.Empty<BulkCreateNewValue>();

    /// <summary>How many variants the paste would drop onto the till.</summary>
    public int OptionsReady { get; init; }

    /// <summary>How many barcodes writing would issue.</summary>
    public int BarcodesToIssue { get; init; }

    /// <summary>How many variant rows bring stock in at the bill.</summary>
    public int BoughtRows { get; init; }

    /// <summary>What those purchases cost the shop in all.</summary>
    public decimal BoughtTotal { get; init; }

    /// <summary>How many pairs look like one thing spelt two ways.</summary>
    public int NearDuplicates { get; init; }

    /// <summary>Set where the near-match comparison could not see every existing product.</summary>
    public bool NearMatchLimited { get; init; }

    /// <summary>Nothing to write -- the answer to a file with no rows.</summary>
    public static BulkCreateCheck Empty { get; } = new(
        ImportRefusal.NoRows,
        Array.Empty<BulkCreateRowVerdict>(),
        0, 0, 0,
        Array.Empty<BulkCreateNewName>(),
        Array.Empty<BulkCreateNewName>(),
        0, 0m, 0);
}
