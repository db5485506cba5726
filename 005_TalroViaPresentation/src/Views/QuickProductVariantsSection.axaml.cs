using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Controls;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>Optional variants panel on the product dialog.</summary>
[EditionFeature(Feature.Variants)]
public sealed partial class QuickProductVariantsSection : UserControl
{
    public QuickProductVariantsSection()
    {
        InitializeComponent();
    }

    private void OnOpenVariants(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not QuickProductDialogViewModel vm) return;
        vm.OpenVariants();
        // Watches the view model's refresh task so its failure is observed rather than lost.
        ViewTasks.Observe(vm.RefreshingValueMaker);
        // Posted at Loaded priority so the body's visibility is set from ShowsVariantsBody after the
        // layout pass that follows OpenVariants, not before the bindings update.
        Dispatcher.UIThread.Post(() => QuickVariantsBody.IsVisible = vm.ShowsVariantsBody,
            DispatcherPriority.Loaded);
    }
}
