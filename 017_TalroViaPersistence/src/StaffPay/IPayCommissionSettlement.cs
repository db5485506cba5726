using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.StaffPay;

/// <summary>
/// Reads a staff member's unsettled commission and settles it against a payslip.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StaffPay)]
public interface IPayCommissionSettlement
{
    /// <summary>
    /// Entries up to and including the through date for one staff member.
    /// </summary>
    IReadOnlyList<PayCommissionEntry> Unsettled(DatastoreConnection connection, Guid staffUid, DateOnly through);

    /// <summary>
    /// The entries and uids are both passed in and written under one payslip.
    /// </summary>
    void Settle(
        DatastoreConnection connection,
        Guid payslipUid,
        Guid staffUid,
        IReadOnlyList<PayCommissionEntry> entries,
        IReadOnlyList<Guid> uids,
        StaffPayRowStamp evidence);

    /// <summary>
    /// A count of the rows settled by that payslip.
    /// </summary>
    int SettledBy(DatastoreConnection connection, Guid payslipUid);
}
