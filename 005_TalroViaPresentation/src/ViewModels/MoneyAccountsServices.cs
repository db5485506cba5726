using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Network;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

using TalroVia.Presentation.Status;

using System;
using System.Collections.Generic;
using System.Linq;

using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
namespace TalroVia.Presentation.ViewModels;

/// <summary>Every route, query, writer and function the money accounts screen calls through —
/// wired once so opening the screen costs nothing.</summary>
public sealed record MoneyAccountsServices(
    ViewMoneyAccountsOperation Accounts,
    ViewAccountStatementOperation Statement,
    SaveAccountOperation Save,
    ArchiveAccountOperation Archive,
    SetUsedAtCounterOperation SetUsedAtCounter,
    SavePaymentMethodOperation SaveMethod,
    Func<IReadOnlyList<PaymentMethod>> Methods,
    Func<UserActor, Guid, string> AccountNumberOf,
    Func<IReadOnlyDictionary<Guid, string>> SystemKeys,
    IActorSource Actors,
    IWriteOwnershipQuery WriteOwnership,
    ILocaliser Localiser,
    IValueFormatter Formatter,
    Func<DateOnly> Today,
    Func<DateTimeOffset> Now,
    Func<DateTimeOffset, DateOnly> DayOf,
    Func<NavigationDestination, bool> CanOpen,
    Action<NavigationDestination> Open)
{
    /// <summary>The fixed Store Credit account's liability line; <see langword="null"/> where
    /// unwired.</summary>
    public Func<string>? StoreCreditLiabilityLine { get; init; }

    /// <summary>Opens Settings on its Store Credit section; null where unwired.</summary>
    public Action? OpenStoreCreditSetting { get; init; }

    /// <summary>Whether returns may be paid in store credit now; null where unwired.</summary>
    public Func<bool>? StoreCreditIsOn { get; init; }

    /// <summary>Fires after a payment method was saved, so anything listing payment methods
    /// can refetch. Null in tests that compose the screen directly.</summary>
    public Action? PaymentMethodsChanged { get; init; }

    /// <summary>Where a payslip record opens. Null where unwired.</summary>
    public PayslipRoute? PayslipRoute { get; init; }

    /// <summary>Where status messages from the screen are posted. Null in tests that compose
    /// the screen directly.</summary>
    public INotifier? Notifier { get; init; }

    /// <summary>Reads the card settlements for the screen. Null where unwired.</summary>
    public ViewCardSettlementsOperation? ViewSettlements { get; init; }

    /// <summary>Confirms a card settlement was received; null where unwired.</summary>
    public ApproveCardSettlementOperation? ApproveSettlement { get; init; }

    /// <summary>Sets a card settlement aside; null where unwired.</summary>
    public SkipCardSettlementOperation? SkipSettlement { get; init; }

    /// <summary>Fires after an approve or skip so the surfaces that show the receivable
    /// figure can refetch.</summary>
    public Action? CardSettingsChanged { get; init; }

    // Optional so every existing construction keeps compiling.
    public IMoneyAccountFunding? Funding { get; init; }

    /// <summary>Guard consulted before discarding a non-empty draft.</summary>
    public DraftLeaveGuard? DraftLeave { get; init; }
}
