using System.ComponentModel;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One line of a "choose any that apply" popup filter: coded <see cref="Value"/>, drawn <see cref="Text"/>, and whether the
/// tick box is on. Each line toggles alone.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class ReportFilterChoice : INotifyPropertyChanged
{
    private bool isChecked;

    /// <summary>A choice of the selection; ticked or not, this line is its own.</summary>
    public ReportFilterChoice(string value, string text, bool isChecked = false)
    {
        // The value and text are fixed for the line's life; only the tick changes and is raised.
        Value = value;
        Text = text;
        this.isChecked = isChecked;
    }

    /// <summary>Raised when the tick changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>What the choice answers and the filter remembers.</summary>
    public string Value { get; }

    /// <summary>What is drawn for the line.</summary>
    public string Text { get; }

    /// <summary>Whether this line is kept.</summary>
    public bool IsChecked
    {
        get => isChecked;
        set
        {
            // Only a real change raises, so setting every line to the value it already has costs
            // no redraws.
            if (isChecked != value)
            {
                isChecked = value;
                // This line raises only for itself. Nothing here ties its tick to the other lines
                // of the same filter.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }
}
