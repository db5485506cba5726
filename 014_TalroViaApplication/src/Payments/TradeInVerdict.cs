using TalroVia.Core.Editions;

namespace TalroVia.Application.Payments;

/// <summary>What recording a trade-in came to.</summary>
[EditionFeature(Feature.Returns)]
public enum TradeInVerdict
{
    /// <summary>Applied.</summary>
    Applied = 1,

    /// <summary>The value is not a positive amount.</summary>
    ValueNotPositive = 2,

    /// <summary>There is nothing outstanding to settle.</summary>
    NothingDue = 3,

    /// <summary>This device has already been recorded against the sale.</summary>
    DeviceAlreadyApplied = 4,

    /// <summary>Credit cannot be paid out in cash when the sale is already settled - there is no debt for the proceeds to offset, and that would be cash leaving.</summary>
    CreditBlocksPayout = 5,
    /// <summary>
    /// The amount read as an amount of currency is not in currency units - it still carries the decimal
    /// scaling of a stored item amount, so it is a raw value where currency was expected. Refused rather
    /// than recorded off by the factor of a hundred, which is exactly the shape of a correctable error
    /// and not an obvious one.
    /// </summary>
    ValueNotInCurrencyUnits = 6,
}
