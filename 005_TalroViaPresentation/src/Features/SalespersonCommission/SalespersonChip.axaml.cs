using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.SalespersonCommission;

/// <summary>
/// The POS sidebar entry point for commission: shows the current salesperson; click to change.
/// Owns NO list UI — picking is the shared async keypad modal (opened by the
/// host polling IsListOpen).
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public sealed partial class SalespersonChip : UserControl
{
    public SalespersonChip() { InitializeComponent(); }

    /// <summary>Host polls this to open the shared async picker modal.</summary>
    public bool IsListOpen => (DataContext as SalespersonCounterModel)?.IsOpen == true;

    /// <summary>
    /// Without a SalespersonCounterModel as DataContext the click does nothing.
    /// </summary>
    private void OnChipClicked(object? sender, RoutedEventArgs e)
    {
        // Marks the click handled so it stops bubbling; the chip only requests the picker and
        // leaves opening it to the host.
        e.Handled = true;
        (DataContext as SalespersonCounterModel)?.RequestOpen();
    }
}
