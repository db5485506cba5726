using TalroVia.Application.Finance;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The inputs of the Expenses pages: the expense operations, the clock, the clerk and the business's currency.</summary>
[EditionFeature(Feature.Expenses)]
public sealed record ExpensesServices(
    ViewExpensesOperation List,
    ViewExpenseOperation One,
    ViewExpenseFormOperation Form,
    RecordExpenseOperation Record,
    VoidExpenseOperation Void,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    IActorSource Actors,
    IPermissionSet Permissions,
    IWriteOwnershipQuery WriteOwnership,
    Func<Guid> NewKey,
    Func<DateOnly> Today,
    Currency Currency)
{
    /// <summary>The wages layer's hooks for the Expenses list's Payslip column; null without one.</summary>
    public ExpenseWages? StaffWages { get; init; }

    /// <summary>The notifier that reports outcomes; null without one.</summary>
    public INotifier? Notifier { get; init; }

    /// <summary>Guards leaving a dirty draft.</summary>
    public DraftLeaveGuard? DraftLeave { get; init; }

    /// <summary>Guidance on funds shown with the form; null without one.</summary>
    public IFundsGuidance? FundsGuidance { get; init; }

    /// <summary>Reads the current below-zero policy; null without one.</summary>
    public Func<BelowZeroPolicy>? PolicyNow { get; init; }
}
