/*
 * Declares contracts that view models depend on: list and salesperson dialogs, report cards,
 * files, navigation and tabs, staff person dialogs and tabs, tax rates, owed-page sources, funds
 * guidance and returned-device steps, plus a delegate for forced credential changes. The
 * salesperson modal and the staff contracts extend INotifyPropertyChanged so that views can bind
 * their open state and labels. The report, owed and staff contracts carry edition feature
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The new password is passed as a ReadOnlyMemory&lt;char&gt;, a view over characters the caller
/// holds, rather than as a string.
/// </summary>
public delegate Task<UserAdministrationOutcome> ForcedCredentialChange(Guid provenUserUid, ReadOnlyMemory<char> newPassword, CancellationToken cancellationToken);

public interface IFundsGuidance
{
    Task<FundsAnswer> AskAsync(FundsShortfall shortfall, CancellationToken cancellationToken = default);
}

public interface IListChoiceDialog
{
    bool IsOpen { get; }

    string Title { get; }

    bool ClearFilter();

    void Close();
}

[EditionFeature(Feature.Owed)]
public interface IOwedPageSources
{
    IReadOnlyList<OwedReceiveWay> ReceiveWays();

    IReadOnlyList<OwedPayAccount> PayAccounts();

    Money BalanceOf(Guid accountUid);
}

public interface IProductTaxRates
{
    bool ChargesTax { get; }

    bool CanManageTax { get; }

    /// <summary>
    /// RateOf and CategoryGroup take nullable ids and return nullable results, so callers must
    /// handle both a null id going in and no result coming back.
    /// </summary>
    TaxRateInfo? RateOf(Guid? groupUid);

    Guid? CategoryGroup(Guid? categoryUid);

    Guid? FindGroup(decimal percent);

    Task<SalesTaxGroupResult> EnsureGroupAsync(decimal percent, CancellationToken cancellationToken);

    Task<bool> StartChargingAsync(CancellationToken cancellationToken);
}

[EditionFeature(Feature.Reports)]
public interface IReportCard
{
    /// <summary>
    /// Cards refresh for an actor and a report range with cancellation. RefreshAsync and the
    /// synchronous Refresh are separate entry points on the same card.
    /// </summary>
    Task RefreshAsync(UserActor who, ReportRange range, CancellationToken cancellationToken);

    void Refresh();
}

[EditionFeature(Feature.Reports)]
public interface IReportFiles
{
    string Folder();

    Task RevealAsync(string path);
}

[EditionFeature(Feature.Reports)]
public interface IReportNavigation
{
    bool CanOpen(ReportTarget target);

    bool Open(ReportRowDrill drill, ReportFilter filter);

    bool OpenReport(ReportsIntent intent);
}

[EditionFeature(Feature.Reports)]
public interface IReportTabContent
{
    Control View { get; }

    void Opened();
}

public interface IReturnDeviceStep
{
    Guid LineUid { get; }

    bool IsMatched { get; }

    string PresentedCode { get; }

    string LineNote { get; }

    void Refresh();

    void Reset();

    void Confirm();

    bool ClearText();
}

public interface ISalespersonModal : INotifyPropertyChanged
{
    bool IsOpen { get; }

    object Body { get; }

    string Title { get; }

    string HintText { get; }

    string CancelLabel { get; }

    string SelectLabel { get; }

    string RemoveLabel { get; }

    bool CanRemove { get; }

    void Enter();

    void Move(int direction);

    void Remove();

    bool Dismiss();
}

[EditionFeature(Feature.Staff)]
public interface IStaffPersonDialogHost : INotifyPropertyChanged
{
    event EventHandler<string> Completed;

    bool IsDialogOpen { get; }

    string DialogTitle { get; }

    double DialogWidth { get; }

    Control DialogView { get; }

    Task ConfirmDialogAsync();

    bool CloseDialog();

    Task<bool> TryBeginArchiveAsync();
}

[EditionFeature(Feature.Staff)]
public interface IStaffPersonTab : INotifyPropertyChanged
{
    string Title { get; }

    bool IsAvailable { get; }

    Control View { get; }

    string Aside { get; }

    bool ShowsActions { get; }

    bool ShowsCancel { get; }

    bool CanSave { get; }

    bool IsDirty { get; }

    Task OpenAsync(Guid staffUid, string name);

    Task SaveAsync();

    void Discard();

    void Refresh();

    void Close();
}
