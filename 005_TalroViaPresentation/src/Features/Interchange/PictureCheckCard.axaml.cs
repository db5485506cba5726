/*
 * Avalonia card whose handler starts the import flow's picture-list save and passes the task to
 * ImportStepsView.Observe instead of awaiting it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange;

[EditionFeature(Feature.SalesInterchange)]
public sealed partial class PictureCheckCard : UserControl
{
    public PictureCheckCard() => InitializeComponent();

    private void OnSavePictureList(object? sender, RoutedEventArgs e)
    {
        // Any other DataContext, including null, makes the handler do nothing.
        if (DataContext is ProductImportFlowViewModel vm)
            ImportStepsView.Observe(vm.SavePictureListAsync());
    }
}
