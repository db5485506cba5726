using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Core.Formatting;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One labelled figure in the About window, with the placeholder it shows while it has no value.</summary>
public sealed class AboutRowViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly ResourceKey label;
    private string? datum;
    private ResourceKey placeholder;

    /// <summary>
    /// The row resolves its texts at once, so it reads correctly before any language change
    /// arrives.
    /// </summary>
    internal AboutRowViewModel(ILocaliser localiser, ResourceKey label, string? datum, ResourceKey placeholder)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        this.localiser = localiser;
        this.label = label;
        this.datum = datum;
        this.placeholder = placeholder;

        Resolve();
    }

    public string Label { get; private set; } = string.Empty;

    public string Value { get; private set; } = string.Empty;

    /// <summary>The command's name for its own button — "Copy 'Version'" — so a screen reader announces what it will copy rather than reading the value twice.</summary>
    public string CopyName { get; private set; } = string.Empty;

    /// <summary>Whether the row holds a value rather than its placeholder.</summary>
    public bool CanCopy => datum is not null;

    protected override void Resolve()
    {
        Label = localiser.Text(label);
        // A null datum shows the placeholder, and CanCopy stays false while it does.
        Value = datum ?? localiser.Text(placeholder);
        CopyName = localiser.Text(HelpStringKeys.CopyNamed, new Dictionary<string, string>(StringComparer.Ordinal) { ["what"] = Label });
    }

    /// <summary>
    /// Show only records the value and placeholder; the visible texts change on the next Refresh,
    /// which Resolve calls for every row.
    /// </summary>
    internal void Show(string? value, ResourceKey absent)
    {
        datum = value;
        placeholder = absent;
    }
}

/// <summary>The Help ▸ About window — what Brarivan is, what runs here, and where it is kept.
/// <para>The immediate facts — version, build, data location, licence standing, device identifier — are read once, when the window opens. The measurements that cannot be answered at once — the database's size, the rows it holds and the backup standing — are taken once, in <see cref="LoadAsync" />.</para></summary>
public sealed class AboutViewModel : LocalisedViewModel
{
    // Positions of the three measured rows in the order the constructor builds them.
    private const int DatabaseSizeRow = 3;
    /// <summary>
    /// These indexes must follow the constructor's list order: moving a row there without updating
    /// them writes a measurement onto the wrong label.
    /// </summary>
    private const int LastBackupRow = 7;
    private const int RecordCountsRow = 4;
    /// <summary>
    /// Binary units: a size of 1,048,576 bytes or more is shown in megabytes.
    /// </summary>
    private const long KibiByte = 1024;
    private const long MebiByte = KibiByte * KibiByte;
    private const string MegabyteSymbol = " MB";
    private const string KilobyteSymbol = " KB";
    /// <summary>
    /// These are the placeholder names the record-counts sentence in the catalogue must use;
    /// renaming one leaves that count unfilled.
    /// </summary>
    private const string ProductsPlaceholder = "products";
    private const string CustomersPlaceholder = "customers";
    private const string SalesPlaceholder = "sales";
    private const string LabelValueSeparator = ": ";

    // A measurement that failed: every figure is absent, so each measured row reads "Unavailable".
    private static readonly AboutMeasurements Unreadable = new(null, null, null, null, null);

    private readonly IAboutFactsSource source;
    private readonly IClipboardWriter clipboard;
    private readonly List<AboutRowViewModel> rows;
    private AboutMeasurements? measurements;
    private ResourceKey status;

    public AboutViewModel(ILocaliser localiser, IAboutFactsSource facts, IClipboardWriter clipboard, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(formatter);

        Localiser = localiser;
        Formatter = formatter;

        source = facts;
        this.clipboard = clipboard;

        // The immediate facts are read once; they are not refreshed later, only retranslated.
        var immediate = facts.Immediate();

        rows =
        [
            Row(HelpStringKeys.AboutVersion, immediate.Version),
            Row(HelpStringKeys.AboutBuild, immediate.Build),
            Row(HelpStringKeys.AboutDataLocation, immediate.DataLocation),
            Counting(HelpStringKeys.AboutDatabaseSize),
            Counting(HelpStringKeys.AboutRecordCounts),
            Row(HelpStringKeys.AboutLicence, immediate.LicenceState),
            Row(HelpStringKeys.AboutDevice, immediate.DeviceIdentifier),
            Counting(HelpStringKeys.AboutLastBackup)
        ];

        Rows = rows;

        Resolve();
    }

    public string Title { get; private set; } = string.Empty;

    public string CopyAllCaption { get; private set; } = string.Empty;

    public string CopyCaption { get; private set; } = string.Empty;

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    public IReadOnlyList<AboutRowViewModel> Rows { get; }

    /// <summary>What the last command said, already in the current language — or <c>null</c> while there is nothing to say.</summary>
    public string? Status { get; private set; }

    /// <summary>Takes the measurements the window could not show at once. Called once, as the window opens.</summary>
    /// <remarks>A failed or cancelled count is not an empty one: it lands on "Unavailable" like a measurement with no answer at all.</remarks>
    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Measurements are taken only here, so a language change afterwards re-renders stored
        // figures without measuring again.
        AboutMeasurements measured;

        try
        {
            measured = await source.MeasureAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure, cancellation included, becomes the all-absent measurement, so every
            // measured row reads "Unavailable" rather than keeping "Counting…".
            measured = Unreadable;
        }

        measurements = measured;

        // Refresh re-runs Resolve, which pushes the new figures into the rows.
        Refresh();
    }

    /// <summary>Copies one row's value.</summary>
    public async Task CopyRowAsync(AboutRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);

        await ReportAsync(row.Value);
    }

    /// <summary>Copies the whole list, one figure per line, as <c>Label: value</c>. The text is read from the rows as they stand, so copying before the measurements arrive copies "Counting…".</summary>
    public async Task CopyAllAsync()
    {
        // A shaped utility, not language: "Label: value" per line is how a person pastes this to a support desk, so it is held here rather than asked of the catalogue.

        var text = new StringBuilder();

        foreach (var row in rows)
        {
            text.Append(row.Label).Append(LabelValueSeparator).AppendLine(row.Value);
        }

        await ReportAsync(text.ToString());
    }

    protected override void Resolve()
    {
        Title = Localiser.Text(HelpStringKeys.AboutTitle);
        CopyAllCaption = Localiser.Text(HelpStringKeys.AboutCopyAll);
        CopyCaption = Localiser.Text(HelpStringKeys.Copy);

        // The status is stored as a key so a language change re-translates the last message
        // instead of leaving it in the old language.
        Status = status.IsPresent ? Localiser.Text(status) : null;

        // Before measurements arrive the counted rows keep their "Counting…" placeholder, but
        // still need refreshing for the current language.
        if (measurements is not { } measured)
        {
            foreach (var carried in rows)
            {
                carried.Refresh();
            }

            return; // Nothing has been measured yet — every counted row is still running.
        }

        // Each measured row falls back to "Unavailable" from here on, replacing "Counting…".
        rows[DatabaseSizeRow].Show(measured.DatabaseSizeBytes is { } size ? Size(size) : null, HelpStringKeys.AboutUnavailable);
        rows[RecordCountsRow].Show(Records(measured), HelpStringKeys.AboutUnavailable);

        // The standing being absent is two different facts: the measurement failed, or it genuinely answered "no backup has ever been taken". A cashier is owed the difference — a failed read is not a verdict.
        rows[LastBackupRow].Show(measured.Backup?.LastVerifiedUtc is { } verified ? Formatter.DateAndTime(verified) : null, measured.Backup is null ? HelpStringKeys.AboutUnavailable : HelpStringKeys.AboutNeverBackedUp);

        // Rows are refreshed after Show so their labels, values and copy names pick up both the
        // new figures and the current language.
        foreach (var carried in rows)
        {
            carried.Refresh();
        }
    }

    private AboutRowViewModel Row(ResourceKey label, string datum) =>
        new(Localiser, label, datum, HelpStringKeys.AboutUnavailable);

    private AboutRowViewModel Counting(ResourceKey label) =>
        new(Localiser, label, datum: null, HelpStringKeys.AboutCounting);

    /// <summary>The record counts sentence, or <c>null</c> when none of the three could be counted, so the row reads "Unavailable".</summary>
    private string? Records(AboutMeasurements measured)
    {
        // The three counts are passed by name, so each language places them itself, and a count that could not be taken is its own word in its own place.
        if (measured.Products is null && measured.Customers is null && measured.Sales is null)
        {
            // One or two missing counts still produce the sentence, with the missing ones worded
            // as unreadable in place.
            return null;
        }

        return Localiser.Text(HelpStringKeys.AboutRecordCountsValue, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ProductsPlaceholder] = Figure(measured.Products),
            [CustomersPlaceholder] = Figure(measured.Customers),
            [SalesPlaceholder] = Figure(measured.Sales)
        });
    }

    /// <summary>
    /// A count of zero is a real figure and is formatted, unlike a null, which reads as unreadable.
    /// </summary>
    private string Figure(long? count) =>
        count is { } figure ? Formatter.Count(figure) : Localiser.Text(HelpStringKeys.AboutFigureUnreadable);

    /// <summary>Megabytes above a mebibyte, kilobytes below: a seven-record database is "116 KB", not "0.1 MB".</summary>
    private string Size(long bytes) => bytes < MebiByte
        ? Formatter.Number(Math.Max(1, bytes / (decimal)KibiByte), 0) + KilobyteSymbol
        : Formatter.Number(bytes / (decimal)MebiByte, 1) + MegabyteSymbol;

    /// <summary>Writes the text where a cashier can paste it, then says what happened — "Copied to the clipboard" or "The clipboard could not be reached", never a throw.</summary>
    private async Task ReportAsync(string text)
    {
        // The clipboard writer reports failure as false, so this method does not throw for an
        // unreachable clipboard.
        var written = await clipboard.WriteAsync(text);

        status = written ? HelpStringKeys.Copied : HelpStringKeys.CopyFailed;
        Status = Localiser.Text(status);

        // Only Status is announced; the row texts are unchanged by copying.
        Notify(nameof(Status));
    }
}
