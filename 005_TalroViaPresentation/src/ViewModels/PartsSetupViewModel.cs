using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One read-only row of a purge's counts — a label and its value.</summary>
[EditionFeature(Feature.EditionTester)]
public sealed record PurgeCountRow(string Label, string Value);

/// <summary>
/// A determinate progress panel: a <see cref="Value"/> bar plus a localised "x of y" line,
/// driven through <see cref="Report"/>.
/// </summary>
[EditionFeature(Feature.EditionTester)]
public sealed class DeterminateProgressViewModel : LocalisedViewModel
{
    private readonly IValueFormatter formatter;
    private long done;
    private long total;

    public DeterminateProgressViewModel(ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        Localiser = localiser;
        this.formatter = formatter;
        // All three strings start empty rather than null, so bindings show nothing until the first
        // report or assignment.
        ProgressText = string.Empty;
        Detail = string.Empty;
        Label = string.Empty;
    }

    /// <summary>The localiser the progress line resolves through.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>The caption above the bar.</summary>
    public string Label { get; set; }

    /// <summary>The bar's fill, <c>0..1</c>; 0 until a total is known.</summary>
    public double Value => total <= 0 ? 0 : Math.Clamp((double)done / total, 0, 1);

    /// <summary>True while no total is known.</summary>
    public bool IsIndeterminate => total <= 0;

    /// <summary>The "x of y" line under the bar, resolved through
    /// <see cref="SetupPartsStringKeys.ProgressXOfY"/> with counts formatted by
    /// <see cref="IValueFormatter.Count"/>. Empty until a total is known.</summary>
    public string ProgressText { get; private set; }

    /// <summary>An extra detail line beneath the progress line.</summary>
    public string Detail { get; set; }

    /// <summary>Sets the panel's current count and its known total.</summary>
    public void Report(long done, long total)
    {
        // A total of zero or less marks the panel indeterminate; both Value and ProgressText then
        // fall back to their empty states.
        this.total = total;
        // Done is clamped into 0..total so the bar and the text never show more than the total;
        // e.g. Report(120, 100) stores 100 and shows a full bar. When the total is zero or
        // negative, done is reset to 0.
        this.done = total > 0 ? Math.Clamp(done, 0, total) : 0;
        // Resolve runs before the notifications so bindings read the new text, not the previous
        // one.
        Resolve();
        // Value and IsIndeterminate are computed from the fields, so they must be notified by hand
        // after every report.
        Notify(nameof(Value));
        Notify(nameof(IsIndeterminate));
        Notify(nameof(ProgressText));
    }

    /// <summary>
    /// Called from Report and, through the base class, when the localiser changes. A total of zero
    /// or less yields empty text, which matches IsIndeterminate.
    /// </summary>
    protected override void Resolve()
        => ProgressText = total > 0
            ? Localiser.Text(SetupPartsStringKeys.ProgressXOfY, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["done"] = formatter.Count(done),
                ["total"] = formatter.Count(total),
            })
            : string.Empty;
}

/// <summary>
/// One batch picker row: the batch, its expiry, the quantity available from it and its expiry status.
/// </summary>
[EditionFeature(Feature.BatchTracking)]
public readonly record struct BatchChoiceViewModel(
    Guid Uid,
    string? BatchNo,
    DateOnly? ExpiresOn,
    Quantity Available,
    ExpiryStatus Status)
{
    // The batch number, or empty when the batch has none.
    public string Label => BatchNo ?? string.Empty;
}

/// <summary>
/// One expiry report line, flattened to display strings plus the batch and product keys,
/// the status tone, the tracking kind and whether the line can be written off.
/// <see cref="QuantityPacks"/> is an optional packs line for the quantity.
/// </summary>
[EditionFeature(Feature.BatchTracking)]
public sealed record ExpiryRowViewModel(
    Guid BatchUid,
    Guid ProductUid,
    string ProductName,
    string Detail,
    string BatchNo,
    string Expires,
    string TimeLeft,
    bool IsExpired,
    string Location,
    string Quantity,
    string Value,
    string Status,
    StatusTone StatusTone,
    TrackingKind Tracking,
    string TrackingText,
    bool CanWriteOff,
    string QuantityPacks = "")
{
    /// <summary>Whether the row has a packs line to show.</summary>
    public bool HasQuantityPacks => QuantityPacks.Length > 0;
}
