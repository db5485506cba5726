using System;
using System.ComponentModel;
using System.Globalization;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>One transaction, shaped for its tick box: what the grid says about it, and the box itself.</summary>
/// <remarks>Every column is a property the grid binds; <see cref="IsTicked"/> is the one this object
/// raises - through <see cref="Ticked"/>, so the page that owns the selection can refresh its header the
/// moment a box changes, whoever turned it.</remarks>
[EditionFeature(Feature.BulkEdit)]
public sealed class BulkEditDocumentRow : INotifyPropertyChanged
{
    private bool isTicked;

    internal BulkEditDocumentRow(BulkEditDocumentChoice choice, BulkEditDocumentKind kind, string second, string tickName)
    {
        Choice = choice;
        Kind = kind;
        Second = second;
        TickName = tickName;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public BulkEditDocumentChoice Choice { get; }

    public BulkEditDocumentKind Kind { get; }

    public string Number => Choice.Number;

    public string Party => Choice.Party;

    public string Second { get; }

    public string CountText => Choice.ProductCount.ToString(CultureInfo.CurrentCulture);

    public string TickName { get; }

    public bool IsTicked
    {
        get => isTicked;
        // Public so the grid's two-way binding can set it; a tick from code goes through the same
        // path and raises the same events.
        set
        {
            // Returning early on an unchanged value keeps Ticked from firing, so the owning page
            // recounts only on a real change.
            if (isTicked == value)
                return;
            isTicked = value;
            // The grid is told first and Ticked after, so when the page refreshes its header the
            // box already shows the new state.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTicked)));
            Ticked?.Invoke(this, EventArgs.Empty);
        }
    }

    internal event EventHandler? Ticked;
}
