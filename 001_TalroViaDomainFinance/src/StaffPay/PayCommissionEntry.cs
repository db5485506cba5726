using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>
/// One commission a sale earned somebody, as the calculator counts it (see <see cref="PayLineKeys.Commission"/>).
/// The calculator takes these in rather than reading the ledger itself.
/// </summary>
/// <param name="EntryUid">The ledger entry's UID.</param>
/// <param name="Kind">The ledger entry's kind.</param>
/// <param name="Amount">Signed: a sale is positive, its reversal negative.</param>
/// <param name="BusinessDay">The day the ledger entry counts against.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record PayCommissionEntry(Guid EntryUid, int Kind, Money Amount, DateOnly BusinessDay);
