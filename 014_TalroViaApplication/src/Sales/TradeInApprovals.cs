using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// The shape of an approval that SPENDS money (<see cref="TradeInAdmission"/>) — what the second
/// person is being shown when they are asked for it.
/// </summary>
[EditionFeature(Feature.RetailSales)]
public static class TradeInApprovals
{
    /// <param name="details">The trade-in's own worksheet and its limit.</param>
    /// <param name="money">A <see cref="Money"/> rendering in the session currency.</param>
    public static ApprovalRequest For(TradeInApprovalDetails details, Func<Money, string> money)
    {
        ArgumentNullException.ThrowIfNull(details);
        ArgumentNullException.ThrowIfNull(money);
        // The operation, the two permissions and the zero requested amount are the same ones TradeInAdmission
        // passes when it checks an approval. An approval granted against this request can then be
        // honoured there.
        return new ApprovalRequest(
            ApprovableOperation.TradeIn,
            Permissions.SaleTradeIn,
            Permissions.ApproveTradeIn,
            RequestedScaledUnits: 0,
            OriginalAmount: details.Limit,
            ProposedAmount: details.Value,
            SubjectDescription: details.Device)
        {
            PromptValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["customer"] = details.Customer,
                ["seller"] = details.Seller,
                ["device"] = details.Device,
                ["code"] = details.Code,
                ["condition"] = details.Condition,
                ["value"] = money(details.Value),
                ["limit"] = money(details.Limit),
            },
        };
    }
}

/// <param name="Customer">Who is taking the money in — named so a manager can see who.</param>
/// <param name="Seller">Who is signing it.</param>
/// <param name="Device">What is being accepted, as it went down in the worksheet.</param>
/// <param name="Code">The valuation code the condition was assessed at.</param>
/// <param name="Condition">The condition as chosen.</param>
/// <param name="Value">The value declared for it.</param>
/// <param name="Limit">The ceiling it is being accepted up to.</param>
[EditionFeature(Feature.RetailSales)]
public sealed record TradeInApprovalDetails(
    string Customer,
    string Seller,
    string Device,
    string Code,
    string Condition,
    Money Value,
    Money Limit);
