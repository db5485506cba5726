using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

/// <summary>
/// <c>PictureResultExtras.axaml</c> exposes nothing public, so the shell's
/// <c>AvaloniaXamlIlRuntimeCompilationBuilder&lt;TalroVia.Presentation&gt;</c> — run in the desktop, coverage
/// and seed methods — cannot compile it; the same split as <see cref="TalroVia.Presentation.Views.Dialog"/>.
/// </summary>
[EditionFeature(Feature.InterchangeSpreadsheets)]
public sealed partial class PictureResultExtras : UserControl
{
    public PictureResultExtras()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Saves the not-added list exactly as the run left it.
    /// </summary>
    private void OnSaveList(object? sender, RoutedEventArgs e)
    {
        // Without a run view model the click does nothing, so a detached panel cannot save.
        if (DataContext is PictureRunViewModel viewModel)
        {
            // The save is handed to ImportStepsView.Observe and not awaited, so the click handler
            // returns at once and the save's outcome is left to Observe.
            ImportStepsView.Observe(viewModel.SaveListAsync());
        }
    }
}
