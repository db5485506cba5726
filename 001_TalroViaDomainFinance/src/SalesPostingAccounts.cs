namespace TalroVia.Domain.Finance;

/// <summary>
/// The chart codes sales postings resolve, like <see cref="FinancePostingAccounts" />.
/// </summary>
public static class SalesPostingAccounts
{
    /// <summary>Sales revenue.</summary>
    public const int Revenue = 4000;

    /// <summary>A sales return's returned revenue — a debit. With <see cref="DiscountsGiven" /> it is a contra of <see cref="Revenue" />.</summary>
    public const int SalesReturns = 4100;

    /// <summary>Discounts given — a debit.</summary>
    public const int DiscountsGiven = 4200;

    /// <summary>Tax payable, collected for the taxing authority.</summary>
    public const int TaxPayable = 2200;

    /// <summary>Cash rounding variance.</summary>
    public const int CashRoundingVariance = 4900;

    /// <summary>A document-level rounding difference, so the document nets exactly.</summary>
    public const int DocumentRoundingAdjustment = 4910;
}
