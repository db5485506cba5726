/*
 * Builds report-family pages. ComposeReportFamilyPage makes a view model from a new
 * ReportHostServices bundle and the family definition, and records it in liveReportPages under its
 * destination. It then passes the view model any intent waiting for that destination, starts
 * opening it, and returns a view bound to it. Several of the bundle's members are lambdas, so each
 * call reads the current user, clock and calendar.
 */
using Avalonia.Controls;
using TalroVia.Application.Reporting;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

/// <summary>
/// Wires one host process: builds the shared services once, then hands the shell the
/// adapters its pages consume.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    public System.Collections.Generic.IReadOnlyDictionary<TalroVia.Application.Reporting.ReportFamily, TalroVia.Application.Reporting.ExportReportOperation> ReportExports { get; private set; }

    internal Control ComposeReportFamilyPage(NavigationDestination destination, ReportFamilyDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var viewModel = new ReportFamilyPageViewModel(ReportHostServices(), definition);
        // The indexer replaces any page already kept for this destination instead of throwing.
        liveReportPages[destination] = viewModel;
        viewModel.Take(TakeReportsIntent(destination));
        // The returned task is not awaited, so the view is returned while the page is still
        // opening.
        viewModel.OpenAsync();
        return new ReportFamilyPageView { DataContext = viewModel };
    }

    /// <summary>
    /// A new bundle is built on every call. The action-scope lambda returns null while no user is
    /// signed in.
    /// </summary>
    internal ReportHostServices ReportHostServices() =>
        new(
            ReportRuns,
            ReportExports,
            new ReportFilterSources(this),
            InterfaceLanguages,
            FormatterNow(),
            () => Permissions.UserUid is not null ? Permissions.BeginActionAs() : null,
            Permissions,
            DataFreshness,
            () => BusinessCalendar().DayOf(Clock.Effective),
            () => FirstDayOfWeek(),
            () => Clock.Effective,
            new ReportNavigation(this),
            new ReportFiles(),
            Notifier);

    public ReportRunners ReportRuns { get; private set; }
}
