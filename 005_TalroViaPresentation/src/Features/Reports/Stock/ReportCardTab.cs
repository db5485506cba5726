using Avalonia.Controls;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Features.Reports.Stock;

/// <summary>
/// Hosts one report card as a register tab: the card draws itself, reads the
/// shared date duration the host's picker decides, and refreshes whenever the host opens it
/// or the picker moves.
/// </summary>
[EditionFeature(Feature.StockControl)]
public sealed class ReportCardTab : IReportTabContent, IDisposable
{
    private readonly IReportCard card;
    private readonly ReportTabContext context;
    private readonly DurationPickerViewModel? period;

    private CancellationTokenSource? reading;

    /// <summary>
    /// Hosts <paramref name="card"/> drawn by <paramref name="view"/>; with <paramref name="withPeriod"/> a
    /// duration picker sits above the card and applying a period reads the card again.
    /// </summary>
    public ReportCardTab(IReportCard card, Control view, bool withPeriod, ReportTabContext context)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(context);
        this.card = card;
        this.context = context;

        if (!withPeriod)
        {
            View = view;
            return;
        }

        var services = context.Services;
        period = new DurationPickerViewModel(services.Localiser, services.Formatter, services.Today,
            services.FirstDayOfWeek, null,
            [ReportPreset.Today, ReportPreset.ThisWeek, ReportPreset.ThisMonth, ReportPreset.PreviousMonth, ReportPreset.Last30Days, ReportPreset.ThisYear],
            ReportPreset.ThisMonth, null, null, null);
        period.Applied += OnPeriodChanged;
        var picker = new Views.DurationPicker { ViewModel = period, Margin = new Avalonia.Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(picker, Dock.Top);
        View = new DockPanel { Children = { picker, view } };
    }

    public Control View { get; }

    public void Opened() => Read();

    public void Dispose()
    {
        if (period is not null)
        {
            period.Applied -= OnPeriodChanged;
        }

        reading?.Cancel();
        reading?.Dispose();
        reading = null;
    }

    private void Read()
    {
        var actor = context.Services.Actor();

        if (actor is null)
        {
            return;
        }

        // One read at a time: a newer one cancels the older.
        reading?.Cancel();
        reading?.Dispose();
        reading = new CancellationTokenSource();
        // With no picker, the default range is read.
        var range = period?.Selection.Range ?? default(ReportRange);
        // Not awaited: the card draws its own result, and cancellation ends a superseded read.
        _ = card.RefreshAsync(actor, range, reading.Token);
    }

    private void OnPeriodChanged(object? sender, DurationSelection selection) => Read();
}
