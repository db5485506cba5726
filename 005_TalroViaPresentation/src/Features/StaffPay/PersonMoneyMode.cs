using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>What the person money panel is doing.</summary>
[EditionFeature(Feature.StaffPay)]
public enum PersonMoneyMode
{
    /// <summary>Overview.</summary>
    Overview,

    /// <summary>PayOwed.</summary>
    PayOwed,

    /// <summary>Repay.</summary>
    Repay,

    /// <summary>Instalment.</summary>
    Instalment,

    /// <summary>WriteOff.</summary>
    WriteOff,
}
