using System.ComponentModel;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One suggestion under a picker's search box, shaped for the trade-in flow.
/// </summary>
/// <remarks>
/// It is a row rather than a command-bearing view model: the dialog's single button
/// resolves the suggestion, so a per-row action shape would be dead weight. The
/// keyboard highlight is moved through <see cref="IsHighlighted"/>.
/// </remarks>
[EditionFeature(Feature.TradeIn)]
public sealed class TradeInPickRow : INotifyPropertyChanged {
    private bool isHighlighted;

    /// <summary>Raised when <see cref="IsHighlighted"/> changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Initialises a suggestion row.</summary>
    /// <param name="subject">What choosing this row starts.</param>
    /// <param name="title">The primary line.</param>
    /// <param name="subtitle">The highlighted continuation of the title, when one is worth showing.</param>
    /// <param name="chip">The secondary stamp, name or price, as <c>"prefix: value"</c>.</param>
    /// <param name="secondChip">A second stamp beside it, when one is worth showing.</param>
    /// <param name="secondChipIsWarning">Whether the second stamp calls for attention.</param>
    /// <param name="isAdd">Whether the row is an add affordance rather than an actual hit.</param>
    /// <param name="actionLabel">The button's label.</param>
    public TradeInPickRow(object subject, string title, string subtitle = "", string chip = "", string secondChip = "", bool secondChipIsWarning = false, bool isAdd = false, string actionLabel = "") {
        // Every text argument defaults to empty, and the Has… properties treat an empty string as
        // "nothing to show"; a null argument would throw when those properties are read.
        Subject = subject;
        Title = title;
        Subtitle = subtitle;
        Chip = chip;
        SecondChip = secondChip;
        SecondChipIsWarning = secondChipIsWarning;
        IsAdd = isAdd;
        ActionLabel = actionLabel;
    }

    /// <summary>What choosing this row starts.</summary>
    public object Subject { get; }

    /// <summary>The primary line.</summary>
    public string Title { get; }

    /// <summary>The highlighted continuation of the title; empty when there is none.</summary>
    public string Subtitle { get; }

    /// <summary>Whether there is a subtitle to show.</summary>
    public bool HasSubtitle => Subtitle.Length > 0;

    /// <summary>The stamp; empty when there is none.</summary>
    public string Chip { get; }

    /// <summary>Whether there is a stamp to show.</summary>
    public bool HasChip => Chip.Length > 0;

    /// <summary>A second stamp beside it; empty when there is none.</summary>
    public string SecondChip { get; }

    /// <summary>Whether there is a second stamp to show.</summary>
    public bool HasSecondChip => SecondChip.Length > 0;

    /// <summary>Whether the second stamp is drawn in the warning colour.</summary>
    public bool SecondChipIsWarning { get; }

    /// <summary>Whether the second stamp is drawn in the quiet colour.</summary>
    public bool SecondChipIsQuiet => !SecondChipIsWarning;

    /// <summary>The button's label.</summary>
    public string ActionLabel { get; }

    /// <summary>Whether the row is an add affordance rather than an actual hit.</summary>
    public bool IsAdd { get; }

    /// <summary>Whether the row is an actual hit rather than an add affordance.</summary>
    public bool IsNotAdd => !IsAdd;

    /// <summary>Gets or sets whether the row carries the keyboard highlight.</summary>
    public bool IsHighlighted {
        get => isHighlighted;
        set {
            // The event is raised only on a real change, so setting the same value again, as
            // CloseSuggestions does for every row, causes no rebinding.
            if (isHighlighted == value) {
                return;
            }
            isHighlighted = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsHighlighted)));
        }
    }
}
