using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What the shell has to say about one statement, because the statement lands on the sale it came from and goes to the
/// menu when it closed on its own. Every field prefilled for the person looking at it now: who took the money, which
/// period the statement covers, what it had to be like to be one -- all read from the same place that wrote it, never
/// recomputed here against today, which is how a statement would silently change under someone reading it a week on.
/// </summary>
/// <param name="accountCode">The account the shell opened this for, or zero when the menu opened on 11 and 12 together (Reporting.NoAccount).</param>
/// <param name="range">The reference date and period the statement covers.</param>
/// <param name="actor">Who opened it, read for who printed it.</param>
/// <param name="close">How to put it away without the shell knowing which one it is holding; settles the state first so reopening starts from a statement that is not there.</param>
[EditionFeature(Feature.MoneyReports)]
public delegate object MoneyStatementsSurfaceFactory(
    int accountCode, ReportRange range, UserActor actor, Action close);
