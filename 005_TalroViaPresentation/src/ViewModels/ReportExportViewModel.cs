using System.ComponentModel;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// An export format shown in the export form's chooser: the format, and what that format is called.
/// </summary>
/// <param name="Value">The format — Pdf, Excel or Csv.</param>
/// <param name="Text">The text shown for it.</param>
[EditionFeature(Feature.Reports)]
public sealed record ReportExportFormatOption(ReportFormat Value, string Text);

/// <summary>
/// What the export form offers for columns: the shown ones, or every column.
/// </summary>
/// <param name="AllColumns">true for every column; false for the ones on screen.</param>
/// <param name="Text">The text shown for the choice.</param>
[EditionFeature(Feature.Reports)]
public sealed record ReportExportColumnsOption(bool AllColumns, string Text);

/// <summary>
/// The export form: the format, which columns, and whether the filters are printed. Its text is the frame's, taken once
/// when it is built.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class ReportExportViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The frame's words are read when the form is built and when the title, hint and notice are
    /// asked for; nothing here raises a change for them, so a new frame needs a new form.
    /// </summary>
    private readonly ReportFrameText text;
    private ReportExportFormatOption format;
    private ReportExportColumnsOption columns;
    private bool printFilters = true;

    /// <summary>
    /// Starts the form, offering PDF, Excel and CSV in that order with only the columns on screen and the filters named.
    /// </summary>
    /// <param name="text">The frame's words for this form.</param>
    /// <param name="reportName">The report's name, for the title row.</param>
    /// <param name="detail">Which table is offered, when the report has more than one.</param>
    /// <param name="offersAllColumns">Whether the columns chooser is shown at all.</param>
    /// <param name="initialFormat">The format selected when the form opens.</param>
    public ReportExportViewModel(
        ReportFrameText text,
        string reportName,
        string? detail = null,
        bool offersAllColumns = true,
        ReportFormat initialFormat = ReportFormat.Spreadsheet)
    {
        ArgumentNullException.ThrowIfNull(text);
        this.text = text;
        ReportName = reportName;
        Detail = detail;
        OffersAllColumns = offersAllColumns;
        Formats =
        [
            new ReportExportFormatOption(ReportFormat.Pdf, text.ExportPdf),
            new ReportExportFormatOption(ReportFormat.Spreadsheet, text.ExportExcel),
            new ReportExportFormatOption(ReportFormat.Csv, text.ExportCsv),
        ];
        // The shown-columns choice comes first because the constructor picks index 0, so the form
        // always opens on the columns on screen.
        ColumnChoices =
        [
            new ReportExportColumnsOption(false, text.ExportColumnsShown),
            new ReportExportColumnsOption(true, text.ExportColumnsAll),
        ];
        // First throws when no option carries the initial format; only Pdf, Excel and Csv are
        // listed, so any other format value fails the construction.
        format = Formats.First(option => option.Value == initialFormat);
        columns = ColumnChoices[0];
    }

    /// <summary>Raised when the form changes, so the window shows the new choice.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised with the chosen answer when Export is pressed.</summary>
    public event EventHandler<ReportExportRequest>? Confirmed;

    /// <summary>Raised when the form is cancelled.</summary>
    public event EventHandler? CancelRequested;

    /// <summary>The frame's words, for the window's own labels.</summary>
    public ReportFrameText Text => text;

    /// <summary>The report's name.</summary>
    public string ReportName { get; }

    /// <summary>The window's title row.</summary>
    public string Title => text.ExportTitle(ReportName);

    /// <summary>Which table is offered.</summary>
    public string? Detail { get; }

    /// <summary>Whether the columns chooser is shown at all.</summary>
    public bool OffersAllColumns { get; }

    /// <summary>PDF, Excel, CSV.</summary>
    public IReadOnlyList<ReportExportFormatOption> Formats { get; }

    /// <summary>The shown columns, or every column.</summary>
    public IReadOnlyList<ReportExportColumnsOption> ColumnChoices { get; }

    /// <summary>The format chosen.</summary>
    public ReportExportFormatOption SelectedFormat
    {
        get => format;
        set
        {
            // A null choice, which a chooser can send while its items are being replaced, is
            // ignored so the format never becomes null. The same option again raises no change.
            // Options are compared by reference, not by record value.
            if (value is not null && !ReferenceEquals(format, value))
            {
                format = value;
                Notify(nameof(SelectedFormat));
            }
        }
    }

    /// <summary>The "Columns" row's chosen answer.</summary>
    public ReportExportColumnsOption SelectedColumns
    {
        get => columns;
        set
        {
            // As with the format, a null is ignored and the same option raises nothing. The hint
            // follows the columns choice and is raised with it, since it has no setter of its own.
            if (value is not null && !ReferenceEquals(columns, value))
            {
                columns = value;
                Notify(nameof(SelectedColumns));
                Notify(nameof(ColumnsHint));
            }
        }
    }

    /// <summary>The "Report filters" toggle — whether the filters are printed with the report.</summary>
    public bool PrintFilters
    {
        get => printFilters;
        set
        {
            // Raises only on a real change, so a binding writing the same value back does not
            // loop.
            if (printFilters != value)
            {
                printFilters = value;
                Notify(nameof(PrintFilters));
            }
        }
    }

    /// <summary>The smaller second line under the columns chooser.</summary>
    public string ColumnsHint => columns.AllColumns ? text.ExportColumnsAllHint : text.ExportColumnsShownHint;

    /// <summary>
    /// The notice line: the detail, when there is one, followed by the recorded text.
    /// </summary>
    public string Notice => Detail is { Length: > 0 } ? $"{Detail} {text.ExportRecorded}" : text.ExportRecorded;

    /// <summary>The request the form would resolve with right now.</summary>
    public ReportExportRequest Request =>
        new(format.Value, OffersAllColumns && columns.AllColumns, printFilters);

    /// <summary>Resolves with the chosen answer.</summary>
    public void Confirm() => Confirmed?.Invoke(this, Request);

    /// <summary>Cancels the form.</summary>
    public void Cancel() => CancelRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The names passed are property names for the bindings; a misspelt name leaves the window
    /// showing the old value.
    /// </summary>
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
