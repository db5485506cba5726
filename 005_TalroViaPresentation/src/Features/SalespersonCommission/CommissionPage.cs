using TalroVia.Application.SalespersonCommission;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.SalespersonCommission;

// ----- The collaborators ------------------------------------------------

/// <summary>
/// What the Commission page is built from: the two operations it reads — how much every person has
/// earned and the full record behind their balances — the actor source, the localiser, the value
/// formatter, the clock (today) and the first day of the week.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public sealed record CommissionPageServices(ViewCommissionOperation ReadOverview, ViewCommissionEntriesOperation ReadEntries, IActorSource Actors, ILocaliser Localiser, IValueFormatter Formatter, Func<DateOnly> Today, Func<DayOfWeek> FirstDayOfWeek);

// ----- What the page shows: a row of strings ------------------------------

/// <summary>One row of the page, every value already formatted as text.</summary>
[EditionFeature(Feature.SalespersonCommission)]
public sealed record CommissionPersonRowViewModel(Guid StaffUid, string Name, string Status, string StatusNote, string Earned, string GivenBack, string Net, string Settled, string Payslips, string Waiting, string WaitingNote, bool NetIsNegative, bool WaitingIsNegative, string OpenName, bool CanPayAfterLeaving = false, string PayName = "", string PayText = "")
{
    /// <summary>
    /// The view binds to this flag to decide whether to show the status text. An empty Status means
    /// no status is shown, so the page must pass "" rather than null, which would throw here.
    /// </summary>
    public bool HasStatus => Status.Length > 0;

    /// <summary>
    /// WaitingNote follows the same rule: an empty string hides the note beside the pending amount.
    /// A null value would throw when the view reads this property.
    /// </summary>
    public bool HasWaitingNote => WaitingNote.Length > 0;
}

/// <summary>
/// One line of the statement. <paramref name="IsWaiting"/> marks a line that is still waiting to be
/// settled, and <paramref name="IsNegative"/> marks a negative amount.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public sealed record CommissionEntryRowViewModel(string Sale, string Day, string Kind, string Base, string Rate, string Amount, string Payslip, bool IsWaiting, bool IsNegative);
