/*
 * Builds the transfers card on the reports dashboard by fetching a transfer summary for a user and
 * report range and turning it into formatted rows for two observable lists plus an open-value
 * amount. The constructor stores its dependencies, creates both lists and calls Resolve once to
 * set the four headings. RefreshAsync runs the guarded summary operation and passes the result to
 * RenderTransfers only when the operation executed and returned a result. Route labels join two
 * location names from the injected lookup through a localised template.
 */
using System.Collections.ObjectModel;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The transfers card the reports dashboard carries.</summary>
[EditionFeature(Feature.TransferWorkflow)]
public sealed class TransfersCardViewModel : LocalisedViewModel, IReportCard
{
    /// <summary>
    /// Guarded operation whose verdict decides whether a refresh replaces the figures.
    /// </summary>
    private readonly ViewTransferSummaryOperation _transfers;
    /// <summary>
    /// Maps a location Guid to a display name and is called for both ends of every route label.
    /// </summary>
    private readonly Func<Guid, string> _locationName;
    /// <summary>
    /// Called on each refresh rather than once at construction, so every request carries the date
    /// current at that moment.
    /// </summary>
    private readonly Func<DateOnly> _today;

    public TransfersCardViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        ViewTransferSummaryOperation transfers,
        Func<Guid, string> locationName,
        Func<DateOnly> today)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(locationName);
        ArgumentNullException.ThrowIfNull(today);

        Localiser = localiser;
        Formatter = formatter;
        _transfers = transfers;
        _locationName = locationName;
        _today = today;

        // Both lists are created once and afterwards only cleared and refilled, so anything bound
        // to them keeps the same instances.
        OnTheRoad = new ObservableCollection<TransferOnTheRoadViewModel>();
        TransferRoutes = new ObservableCollection<TransferRouteViewModel>();
        Resolve();
    }

    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }

    public ObservableCollection<TransferOnTheRoadViewModel> OnTheRoad { get; }
    public ObservableCollection<TransferRouteViewModel> TransferRoutes { get; }

    /// <summary>The open transfer value, formatted as an amount.</summary>
    public string OpenTransferValue { get; private set; } = string.Empty;

    public string TransfersHeading { get; private set; } = string.Empty;
    public string OnTheRoadHeading { get; private set; } = string.Empty;
    public string ByRouteHeading { get; private set; } = string.Empty;
    public string NoTransfersNotice { get; private set; } = string.Empty;

    /// <summary>False while neither list holds anything.</summary>
    public bool HasTransferFigures => OnTheRoad.Count > 0 || TransferRoutes.Count > 0;

    public async Task RefreshAsync(UserActor who, ReportRange range, CancellationToken cancellationToken)
    {
        // ConfigureAwait(true) resumes on the captured context, so the collection and property
        // changes in RenderTransfers run where the refresh started.
        var summary = await _transfers.InvokeAsync(who, new TransferSummaryRequest(range, _today()), cancellationToken).ConfigureAwait(true);
        // On a refused or empty result the lists and open value keep the previous refresh's figures
        // rather than clearing.
        if (summary.Verdict == GuardVerdict.Executed && summary.Result is { } result)
        {
            RenderTransfers(result);
        }
    }

    private void RenderTransfers(TransferSummary summary)
    {
        // Clearing first means the lists hold only this summary's rows. If both InTransit and
        // ByRoute are empty, HasTransferFigures ends up false.
        OnTheRoad.Clear();
        TransferRoutes.Clear();

        OpenTransferValue = Formatter.Amount(summary.OpenValue);

        foreach (var transfer in summary.InTransit)
        {
            OnTheRoad.Add(new TransferOnTheRoadViewModel(
                transfer.DocumentNumber,
                RouteOf(transfer.SourceLocationUid, transfer.DestinationLocationUid),
                Formatter.Count(transfer.DaysOut),
                Formatter.Amount(transfer.Value)));
        }

        foreach (var route in summary.ByRoute)
        {
            TransferRoutes.Add(new TransferRouteViewModel(
                RouteOf(route.SourceLocationUid, route.DestinationLocationUid),
                Formatter.Count(route.Transfers),
                Formatter.Percent(route.DiscrepancyRate),
                Localiser.Text(ReportsStringKeys.TransitDays, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["days"] = Formatter.Number(route.AverageTransitDays, 1),
                    ["count"] = Formatter.Count(route.Completed)
                })));
        }

        // The lists raise their own change events, but OpenTransferValue and the computed
        // HasTransferFigures need explicit notifications, sent once both lists are filled.
        Notify(nameof(OpenTransferValue));
        Notify(nameof(HasTransferFigures));
    }

    /// <summary>A route reads the source and destination location names.</summary>
    private string RouteOf(Guid source, Guid destination) => Localiser.Text(
        ReportsStringKeys.TransferRoute,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["from"] = _locationName(source),
            ["to"] = _locationName(destination)
        });

    /// <summary>
    /// Only the headings are set here. Row and route text already built keeps its earlier localised
    /// wording until the next successful refresh.
    /// </summary>
    protected override void Resolve()
    {
        TransfersHeading = Localiser.Text(ReportsStringKeys.Transfers);
        OnTheRoadHeading = Localiser.Text(ReportsStringKeys.OnTheRoad);
        ByRouteHeading = Localiser.Text(ReportsStringKeys.ByRoute);
        NoTransfersNotice = Localiser.Text(ReportsStringKeys.NoTransfers);
    }
}
