using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The locale key of one posted journal's source type. The key is resolved against the
/// reporting user's locale.
/// </summary>
[EditionFeature(Feature.Reports)]
public static class ReportSourceTypes
{
    /// <returns>Any source type not listed reads as other.</returns>
    public static string KeyOf(int sourceType) => sourceType switch
    {
        2 => "finance.source.sale",
        3 => "finance.source.sale-return",
        15 => "finance.source.customer-payment",
        28 => "finance.source.customer-refund",
        16 => "finance.source.supplier-payment",
        13 => "finance.source.purchase-bill",
        14 => "finance.source.purchase-return",
        17 => "finance.source.expense",
        18 => "finance.source.stock-adjustment",
        1 => "finance.source.sale",
        100 => "finance.source.return-void",
        101 => "finance.source.owner-capital",
        102 => "finance.source.owner-drawings",
        _ => "finance.source.other"
    };
}
