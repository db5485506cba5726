using Avalonia.Controls;
using Avalonia.Input;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

// The "suggestion" list of the bulk-create search box: a card with the already existing
// rows and the new rows (name + right-aligned hint), the highlighted row tinted with the
// brand-subtle colour and a muted footer, styled via the .suggest-row rules.
// Mouse: a left press on a visible row reports its place.
[EditionFeature(Feature.Interchange)]
public sealed partial class BulkCreateSuggestionPopover : UserControl
{
    /// <summary>
    /// Receives the row's Place, not its index in either list.
    /// </summary>
    public System.Action<int>? Chosen { get; set; }

    public BulkCreateSuggestionPopover() => InitializeComponent();

    private void OnRowPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only presses whose source carries a visible row as its DataContext count, so clicks on
        // the headers, footer or hidden rows are ignored.
        if (e.Source is Avalonia.StyledElement { DataContext: BulkCreateSuggestionRow { IsVisible: true } row }
            && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            // Marks the press handled so ancestors don't also react to it.
            e.Handled = true;
            Chosen?.Invoke(row.Place);
        }
    }
}
