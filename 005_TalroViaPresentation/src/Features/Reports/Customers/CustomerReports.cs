using Avalonia;
using System.Globalization;
using System.Threading;

using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Reports.Customers;

/// <summary>
/// The Customer Reports family: three ready-made reports and the statement tab, which names a customer before its report can run.
/// </summary>
[EditionFeature(Feature.Reports)]
public static class CustomerReports
{
    /// <summary>The statement tab's stable key.</summary>
    public const string StatementTabKey = "customer-statement";

    /// <summary>The family definition. The balance-history report sets its own column widths.</summary>
    public static ReportFamilyDefinition Definition { get; } = new(
        ReportFamily.Customer,
        [
            ReportTabDefinition.Report(ReportId.For("RPT-CUS-001"), null),
            ReportTabDefinition.Report(ReportId.For("RPT-CUS-009"), null),
            ReportTabDefinition.Bespoke(
                StatementTabKey,
                ReportsCustomersStringKeys.StatementTab,
                context => new CustomerStatementTab(context),
                Permissions.CustomerViewBalance,
                null),
            ReportTabDefinition.Report(ReportId.For("RPT-CUS-003"), new ReportTabOptions
            {
                ColumnWidths = new System.Collections.Generic.Dictionary<int, double>
                {
                    [0] = 150, [1] = 200, [2] = 210, [3] = 150, [4] = 150,
                },
            }),
        ],
        4,
        ReportPreset.ThisQuarter);
}

/// <summary>
/// The statement tab: a customer picker, then the report.
///
/// Choosing a customer opens their statement for the current month.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class CustomerStatementTab : IReportTabContent
{
    private readonly ReportTabContext context;
    private readonly PickerBox picker;

    private CancellationTokenSource? searching;
    private bool opened;

    /// <summary>Wires the picker.</summary>
    public CustomerStatementTab(ReportTabContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        this.context = context;

        var localiser = context.Services.Localiser;
        var caption = localiser.Text(ReportsCustomersStringKeys.StatementField);
        picker = new PickerBox
        {
            Icon = FluentIcons.Common.Symbol.Person,
            Placeholder = localiser.Text(ReportsCustomersStringKeys.StatementPlaceholder),
            NoResultsText = localiser.Text(ReportsHostStringKeys.NoMatches),
            ClearLabel = localiser.Text(ReportsCustomersStringKeys.StatementClear),
            BoxName = caption,
            FiltersLocally = false,
        };

        picker.GetObservable(PickerBox.SearchTextProperty).Subscribe(new TermObserver(this));
        picker.SelectionChanged += (_, _) => OnChosen();

        View = new TitledCard
        {
            Title = localiser.Text(ReportsCustomersStringKeys.StatementHeading),
            Caption = localiser.Text(ReportsCustomersStringKeys.StatementHint),
            Width = 560,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Content = new FormField { Label = caption, Content = picker },
        };
        View.Classes.Add("form-page");
    }

    /// <inheritdoc />
    public Avalonia.Controls.Control View { get; }

    /// <inheritdoc />
    public void Opened()
    {
        // Returning to the tab shows the empty picker again.
        picker.SelectedOption = null;
        // Setting the text also passes through TermObserver, but before the first opening the
        // opened flag is still false and no search starts; after that, an emptied term reloads the
        // full list.
        picker.SearchText = string.Empty;

        // The first opening loads the customer list for an empty term.
        if (!opened)
        {
            // The flag is set before the search so that the empty term echoed by TermObserver
            // stays ignored until this point.
            opened = true;
            Search(string.Empty);
        }
    }

    /// <summary>
    /// A customer was chosen: open their statement for the current month.
    /// </summary>
    private void OnChosen()
    {
        // Clearing the picker also raises SelectionChanged, and a null selection or a key that is
        // not a Guid opens nothing.
        if (picker.SelectedOption is not { Key: Guid customer })
            return;

        var today = context.Services.Today();
        // The range runs from the first of the month to today, so on 14 March it covers 1 to 14
        // March; on the 1st it is a single day.
        var range = new ReportRange(new DateOnly(today.Year, today.Month, 1), today);
        context.Services.Navigation.Open(
            new ReportRowDrill(ReportTarget.CustomerStatement, customer.ToString("D", CultureInfo.InvariantCulture)),
            ReportFilter.Unfiltered(range, null));
    }

    private void Search(string term)
    {
        // The earlier search is cancelled and its source disposed before a new one takes its
        // place, so only the newest term can fill the picker.
        searching?.Cancel();
        searching?.Dispose();

        var cancellation = new CancellationTokenSource();
        searching = cancellation;
        _ = SearchAsync(term, cancellation.Token);
    }

    private async Task SearchAsync(string term, CancellationToken cancellationToken)
    {
        try
        {
            // ConfigureAwait(true) returns to the UI thread, which the picker's Options setter
            // requires.
            var options = await context.Services.Sources
                .SearchAsync(ReportDimensions.Customer, term, cancellationToken).ConfigureAwait(true);
            // A search cancelled after its results arrive is dropped here, so results from an
            // older term never overwrite those from a newer one.
            if (cancellationToken.IsCancellationRequested) return;

            // Only values that parse as a Guid become options; any others are skipped, because
            // OnChosen expects the option key to be a customer Guid.
            picker.Options = [.. options.Where(option => Guid.TryParse(option.Value, out _)).Select(option => new PickerOption(Guid.Parse(option.Value), option.Text))];
        }
        catch (OperationCanceledException)
        {
            // A newer term replaced this one
        }
    }

    /// <summary>
    /// This observer sends each search-text change into Search. Post puts the search after the
    /// current change has finished, so the selection check in OnChosen sees the settled state.
    /// </summary>
    private sealed class TermObserver(CustomerStatementTab tab) : IObserver<string?>
    {
        public void OnCompleted() { }
        /// <summary>
        /// Errors from the text observable are ignored, so a failure does not break the tab, but
        /// searching stops for it.
        /// </summary>
        public void OnError(Exception error) { }
        // Searches only once the tab has opened and while no customer is chosen.
        public void OnNext(string? value) { if (tab.picker.SelectedOption is null && tab.opened) Avalonia.Threading.Dispatcher.UIThread.Post(() => tab.Search(value ?? string.Empty)); }
    }
}
