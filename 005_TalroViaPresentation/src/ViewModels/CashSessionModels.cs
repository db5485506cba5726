using TalroVia.Application.Reporting;
using TalroVia.Core.Formatting;
using System.Globalization;

namespace TalroVia.Presentation.ViewModels;
/// <summary>An entry in a session period selector — a report preset or <c>null</c> for no period.</summary>
public readonly record struct CashPeriodChoiceViewModel(ReportPreset? Preset, string Name);
/// <summary>An entry in a session selector keyed by ID.</summary>
public readonly record struct CashNamedChoiceViewModel(Guid Uid, string Name);
/// <summary>The detail of a closed session — when it closed, by whom, and the count.</summary>
public sealed record SessionCloseViewModel(string Closed, string ClosedBy, string Counted, string Expected, string Variance);
/// <summary>One row of the session history; <see cref="Close"/> is <c>null</c> while still open.</summary>
public readonly record struct SessionHistoryRowViewModel(Guid Uid, string Opened, string OpenedBy, string OpeningFloat, string StillOpen, SessionCloseViewModel? Close);
/// <summary>One labelled value in a report breakdown.</summary>
public readonly record struct ReportRowViewModel(string Label, string Value);

/// <summary>A single till-count line: a denomination face and the quantity typed beside it.</summary>
public sealed class DenominationRowViewModel : LocalisedViewModel
{
    private readonly IValueFormatter formatter;
    private readonly int decimals;
    /// <summary>
    /// Starts empty, so a new row counts as zero until someone types a quantity.
    /// </summary>
    private string typed = string.Empty;

    /// <param name="face">The coin or note face value.</param>
    /// <param name="isNote">True for a note, false for a coin.</param>
    /// <param name="formatter">Formats the face value for display.</param>
    /// <param name="decimals">Currency scale to format <paramref name="face"/> with.</param>
    public DenominationRowViewModel(decimal face, bool isNote, IValueFormatter formatter, int decimals)
    {
        // Throws before any field is set, so a row is never built without a formatter.
        ArgumentNullException.ThrowIfNull(formatter);
        Face = face;
        IsNote = isNote;
        this.formatter = formatter;
        this.decimals = decimals;
        // Runs only after formatter and decimals are assigned, so the label is filled in from the
        // first moment the row exists.
        Resolve();
    }

    /// <summary>The coin or note face value, unchanged by the quantity typed against it.</summary>
    public decimal Face { get; }
    /// <summary>True for a note, false for a coin.</summary>
    public bool IsNote { get; }
    /// <summary>The formatted face value shown as the row's label.</summary>
    public string Label { get; private set; } = string.Empty;

    /// <summary>The quantity typed beside this denomination — kept as text so a half-typed value is never dropped.</summary>
    public string Typed
    {
        get => typed;
        set
        {
            // Setting the same text again raises neither the property notification nor Changed, so
            // listeners do no extra recounting.
            if (typed == value) return;
            typed = value;
            Notify(nameof(Typed));
            // Changed fires after Typed is stored, so a listener reading Count gets the new
            // quantity. Count gives zero for blank, negative or non-numeric text, and for text
            // with group separators such as "1,000", since NumberStyles.Integer does not accept
            // them.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The typed quantity as a count, or zero while it is blank or not a positive whole number.</summary>
    public int Count => int.TryParse(Typed, NumberStyles.Integer, CultureInfo.CurrentCulture, out var count) && count > 0 ? count : 0;

    /// <summary>Event raised when the quantity typed beside this denomination changes.</summary>
    public event EventHandler? Changed;
    /// <summary>Clears the typed quantity back to empty, so the row counts as zero.</summary>
    public void Reset() => Typed = string.Empty;
    /// <summary>Re-resolves the face label through the <see cref="IValueFormatter"/>.</summary>
    protected override void Resolve() => Label = formatter?.Number(Face, decimals) ?? string.Empty;
}
