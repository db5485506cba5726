/*
 * Holds one pool unit on offer, with its identifiers, condition note and optional price, plus
 * init-only details that callers may leave unset.
 */
namespace TalroVia.Application.Sales;

using TalroVia.Core.Monetary;

/// <summary>One offer for one pool unit.</summary>
public readonly record struct SerialOffer(
    string SerialNo,
    string Imei2,
    string ConditionNote,
    Money? SellingPrice)
{
    /// <summary>
    /// Starts as an empty string rather than null when no display code is given.
    /// </summary>
    public string DisplayCode { get; init; } = string.Empty;

    public int? Condition { get; init; }

    public int? BatteryHealthPercent { get; init; }

    public DateOnly? ReceivedOn { get; init; }

    public bool NeedsPrice { get; init; }
}
