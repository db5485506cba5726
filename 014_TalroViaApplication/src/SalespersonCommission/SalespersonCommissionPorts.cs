using TalroVia.Core.Editions;

namespace TalroVia.Application.SalespersonCommission;

/// <summary>Reads the commission overview: each salesperson's figures and their entries.</summary>
[EditionFeature(Feature.SalespersonCommission)]
public interface ICommissionOverviewReader
{
    /// <summary>
    /// Today is passed in rather than read from a clock, so the figures are computed against the
    /// day the caller gives.
    /// </summary>
    IReadOnlyList<CommissionStaffFigures> Figures(DateOnly firstDay, DateOnly lastDay, DateOnly today);

    /// <summary>
    /// Reads at most limit entries for one salesperson over the inclusive day range.
    /// </summary>
    IReadOnlyList<CommissionEntryLine> Entries(Guid staffUid, DateOnly firstDay, DateOnly lastDay, int limit);
}

/// <summary>The commission earned by a salesperson, entry by entry.</summary>
[EditionFeature(Feature.SalespersonCommission)]
public interface ISalesCommissionLedger
{
    /// <summary>
    /// One salesperson's entries between fromDay and toDay.
    /// </summary>
    IReadOnlyList<SalesCommissionEntry> Entries(Guid staffUid, DateOnly fromDay, DateOnly toDay);

    /// <summary>
    /// Everything from the start up to toDay, with no lower bound.
    /// </summary>
    IReadOnlyList<SalesCommissionEntry> EntriesUpTo(Guid staffUid, DateOnly toDay);
}

/// <summary>The salespeople a sale can be assigned to.</summary>
[EditionFeature(Feature.SalespersonCommission)]
public interface ISalespeopleSource
{
    /// <summary>
    /// Only the salespeople offered for choosing a sale's salesperson.
    /// </summary>
    IReadOnlyList<Salesperson> Offered();
}

/// <summary>How a salesperson assignment or rate change ended.</summary>
[EditionFeature(Feature.SalespersonCommission)]
public enum SalespersonVerdict
{
    /// <summary>
    /// The assignment or rate change was saved.
    /// </summary>
    Accepted = 1,
    /// <summary>
    /// The asked value matches the current one, so nothing changed.
    /// </summary>
    NoChange = 2,
    UnknownPerson = 3,
    Archived = 4,
    RateOutOfRange = 5,
    PermissionDenied = 6,
    NotCoordinator = 7,
    LicenceLocked = 8,
    AmountOutOfRange = 9,
    /// <summary>
    /// A rate and a fixed amount were both given.
    /// </summary>
    RateAndAmount = 10,
}
