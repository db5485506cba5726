using Avalonia.Controls;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Features.Reports.Stock;

/// <summary>
/// Hosts one report card as a register tab (Task 2.031): the card draws itself, reads the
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

    public Control View { get; }

    public void Opened() => Read();

    public void Dispose()
    {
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
