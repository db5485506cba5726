namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys the two pieces of paper a trade-in documents itself with read from
/// the one translation channel.
/// </summary>
public static class TradeInPaperStringKeys
{
    /// <summary>
    /// "{0} at £{1} toward this" - the device taken in and the credit given
    /// for it.
    /// </summary>
    public static readonly ResourceKey Line = ResourceKey.For("trade-in.paper.line");

    /// <summary>
    /// "{0} - {1}" - the customer's own code for the device and the condition
    /// report's deduction reason.
    /// </summary>
    public static readonly ResourceKey CodeAndCondition = ResourceKey.For("trade-in.paper.code_and_condition");

    /// <summary>"The customer is paid {0} at collection." - the payout wording.</summary>
    public static readonly ResourceKey PaidToCustomer = ResourceKey.For("trade-in.paper.paid_to_customer");
}
