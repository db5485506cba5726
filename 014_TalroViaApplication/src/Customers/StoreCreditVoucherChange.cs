using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Customers;

/// <summary>
/// What the service did with a coupon edit/revoke command: the verdict, the recorded entry
/// uid, and the amount of the entry.
/// </summary>
[EditionFeature(Feature.CustomerFidelity)]
public sealed record StoreCreditVoucherChange(
    StoreCreditVoucherVerdict Verdict,
    Guid EntryUid,
    Money Amount)
{
    /// <summary>The balance actually moved on this command — <see cref="StoreCreditVoucherVerdict.Done"/>.</summary>
    public bool Applied => Verdict == StoreCreditVoucherVerdict.Done;

    /// <summary>A refusing result — no uid, given amount as zero.</summary>
    public static StoreCreditVoucherChange Refused(StoreCreditVoucherVerdict verdict, Money zero) =>
        new(verdict, Guid.Empty, zero);
}
