using TalroVia.Core.Editions;

namespace TalroVia.Application.Payments;

/// <summary>What naming a payout method came to.</summary>
[EditionFeature(Feature.Returns)]
public enum TradeInPayoutVerdict
{
    /// <summary>Selected.</summary>
    Selected = 1,

    /// <summary>Not a payout method - a sale takes money, so what was named did not.</summary>
    NotAPayoutMethod = 2,

    /// <summary>Declined - the shop does not pay out in that way.</summary>
    NotOffered = 3,
}
