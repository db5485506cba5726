using Avalonia;
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>LIST layout for the customer-facing display. It draws the live
/// order as an itemised list inside a card: a header row of column
/// captions above one row per line with its number, name, qty, discount,
/// tax and amount, and the side pane in a column of its own. The figures
/// are fitted to their cell with the shared
/// <see cref="TalroVia.Presentation.Views.FitFigure"/>.</summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed partial class CdListLayout : UserControl
{
    public CdListLayout()
    {
        // Loads the compiled XAML; without it the control stays empty. Bindings are compiled
        // against CustomerDisplayViewModel, so the DataContext must be that type.
        InitializeComponent();
    }
}
